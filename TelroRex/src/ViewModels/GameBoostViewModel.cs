/*
 * Backs a game boost screen: it holds the configured games, a server list with measured pings,
 * latency measurements and a server recommendation, and writes the user's choices through
 * IUserSettingsProvider. Edits to games or server mode are saved at once by SaveSettings, which
 * also rebuilds the runtime state record and the status line. ExecuteApplyAsync saves as well, and
 * when a session is connected it reconnects so the saved settings reach it, rolling both records
 * back on failure. Three busy flags (IsLoading, IsMeasuring, IsApplying) gate the commands, and
 * each flag's setter re-queries the commands whose can-execute checks read it. ConfiguredGames
 * holds every game, while VisibleGames is a filtered and sorted view rebuilt by
 * RefreshVisibleGames.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;
using TelroRex.Services.Subscription;

namespace TelroRex.ViewModels;

public sealed class GameBoostViewModel : ViewModelBase
{
    private readonly MeasureBoostUseCase _measureBoostUseCase;
    private readonly GetBoostAiRouteUseCase _getAiRouteUseCase;
    private readonly GetAvailableServersUseCase _getServersUseCase;
    private readonly ConnectToServerUseCase _connectUseCase;
    private readonly IGameDiscoveryService _gameDiscoveryService;
    private readonly IGameServerSelector _gameServerSelector;
    private readonly IUserSettingsProvider _userSettingsProvider;
    private readonly IVpnConnectionManager _connectionManager;
    private readonly ISubscriptionErrorDetector _subscriptionErrorDetector;
    private readonly ILogger<GameBoostViewModel> _logger;

    /// <summary>
    /// Busy flags: IsLoading covers server refresh, game scans and recommendations, IsMeasuring
    /// covers latency measurement, and IsApplying covers the whole apply, during which every
    /// game-editing command is disabled.
    /// </summary>
    private bool _isLoading;
    private bool _isMeasuring;
    private bool _isApplying;
    private string? _errorMessage;
    private string? _statusMessage;
    private string? _recommendedServerId;
    private string? _recommendationReason;
    private bool _showUpgradeMessage;
    private string? _upgradeMessage;
    private bool _requiresAuthorization;
    private System.Windows.Input.ICommand? _openSettingsForAuthCommand;
    private bool _showAuthRequiredPrompt;
    private bool _isEnabled;
    /// <summary>
    /// Starts in auto mode; LoadPersistedSettings overwrites this from the saved selection mode.
    /// </summary>
    private bool _isAutoServer = true;
    private ServerOptionItem? _selectedServer;
    private ConfiguredGameItem? _selectedGame;
    private string _searchText = string.Empty;
    /// <summary>
    /// Starts true, so apply is allowed until SetCanApplyGameBoost reports otherwise.
    /// </summary>
    private bool _canApplyGameBoost = true;

    public GameBoostViewModel(
        MeasureBoostUseCase measureBoostUseCase,
        GetBoostAiRouteUseCase getAiRouteUseCase,
        GetAvailableServersUseCase getServersUseCase,
        ConnectToServerUseCase connectUseCase,
        IGameDiscoveryService gameDiscoveryService,
        IGameServerSelector gameServerSelector,
        IUserSettingsProvider userSettingsProvider,
        IVpnConnectionManager connectionManager,
        ISubscriptionErrorDetector subscriptionErrorDetector,
        ILogger<GameBoostViewModel> logger)
    {
        _measureBoostUseCase = measureBoostUseCase ?? throw new ArgumentNullException(nameof(measureBoostUseCase));
        _getAiRouteUseCase = getAiRouteUseCase ?? throw new ArgumentNullException(nameof(getAiRouteUseCase));
        _getServersUseCase = getServersUseCase ?? throw new ArgumentNullException(nameof(getServersUseCase));
        _connectUseCase = connectUseCase ?? throw new ArgumentNullException(nameof(connectUseCase));
        _gameDiscoveryService = gameDiscoveryService ?? throw new ArgumentNullException(nameof(gameDiscoveryService));
        _gameServerSelector = gameServerSelector ?? throw new ArgumentNullException(nameof(gameServerSelector));
        _userSettingsProvider = userSettingsProvider ?? throw new ArgumentNullException(nameof(userSettingsProvider));
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _subscriptionErrorDetector = subscriptionErrorDetector ?? throw new ArgumentNullException(nameof(subscriptionErrorDetector));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // A transition to Connected refreshes the runtime state, so the active server ids follow
        // the new session.
        _connectionManager.StateChanged += OnConnectionStateChanged;

        MeasurementResults = new ObservableCollection<BoostMeasurementItem>();
        // HasMeasurements is computed, so it must be re-announced on every add, remove or clear of
        // the results.
        MeasurementResults.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMeasurements));
        ConfiguredGames = new ObservableCollection<ConfiguredGameItem>();
        VisibleGames = new ObservableCollection<ConfiguredGameItem>();
        DiscoveredGames = new ObservableCollection<GameProfile>();
        Servers = new ObservableCollection<ServerOptionItem>();

        // Measurement and recommendation share one can-execute check, so either running blocks
        // both.
        MeasureCommand = new AsyncRelayCommand(ExecuteMeasureAsync, CanExecuteMeasure);
        GetRecommendationCommand = new AsyncRelayCommand(ExecuteGetRecommendationAsync, CanExecuteMeasure);
        ScanGamesCommand = new AsyncRelayCommand(ExecuteScanGamesAsync, () => !IsLoading && !IsApplying);
        AddGameCommand = new AsyncRelayCommand(ExecuteAddGameAsync, () => !IsApplying);
        RefreshServersCommand = new AsyncRelayCommand(ExecuteRefreshServersAsync, () => !IsLoading && !IsApplying);
        ApplyCommand = new AsyncRelayCommand(ExecuteApplyAsync, () => !IsApplying);
        // Both selection commands are re-queried by the SelectedGame setter; the toggle command
        // takes its game as a parameter instead.
        RemoveSelectedGameCommand = new RelayCommand(ExecuteRemoveSelectedGame, () => SelectedGame is not null && !IsApplying);
        RevealSelectedGameCommand = new RelayCommand(ExecuteRevealSelectedGame, () => SelectedGame?.PrimaryExePath is not null && !IsApplying);
        // Toggling is blocked during applying, so a toggle saved mid-apply cannot be undone by the
        // apply's roll-back.
        ToggleSelectedGameEnabledCommand = new RelayCommand<ConfiguredGameItem?>(ExecuteToggleSelectedGameEnabled, _ => !IsApplying);
        BackCommand = new RelayCommand(ExecuteBack);

        // Runs last, after every collection exists, and writes backing fields directly so the
        // constructor raises no change notifications.
        LoadPersistedSettings();
    }

    public event EventHandler? BackRequested;

    public ObservableCollection<BoostMeasurementItem> MeasurementResults { get; }
    public ObservableCollection<ConfiguredGameItem> ConfiguredGames { get; }
    public ObservableCollection<ConfiguredGameItem> VisibleGames { get; }
    public ObservableCollection<GameProfile> DiscoveredGames { get; }
    public ObservableCollection<ServerOptionItem> Servers { get; }

    public AsyncRelayCommand MeasureCommand { get; }
    public AsyncRelayCommand GetRecommendationCommand { get; }
    public AsyncRelayCommand ScanGamesCommand { get; }
    public AsyncRelayCommand AddGameCommand { get; }
    public AsyncRelayCommand RefreshServersCommand { get; }
    public AsyncRelayCommand ApplyCommand { get; }
    public RelayCommand RemoveSelectedGameCommand { get; }
    public RelayCommand RevealSelectedGameCommand { get; }
    public RelayCommand<ConfiguredGameItem?> ToggleSelectedGameEnabledCommand { get; }
    public RelayCommand BackCommand { get; }

    /// <summary>
    /// Setting the same value returns early, so commands are only re-queried on a real change.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (!Set(ref _isLoading, value))
            {
                return;
            }

            // These four commands read IsLoading in their can-execute checks.
            ScanGamesCommand.NotifyCanExecuteChanged();
            RefreshServersCommand.NotifyCanExecuteChanged();
            MeasureCommand.NotifyCanExecuteChanged();
            GetRecommendationCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsMeasuring
    {
        get => _isMeasuring;
        private set
        {
            if (!Set(ref _isMeasuring, value))
            {
                return;
            }

            MeasureCommand.NotifyCanExecuteChanged();
            GetRecommendationCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsApplying
    {
        get => _isApplying;
        private set
        {
            if (!Set(ref _isApplying, value))
            {
                return;
            }

            // All seven commands that test IsApplying are re-queried so the view disables them for
            // the whole apply.
            ApplyCommand.NotifyCanExecuteChanged();
            ScanGamesCommand.NotifyCanExecuteChanged();
            AddGameCommand.NotifyCanExecuteChanged();
            RefreshServersCommand.NotifyCanExecuteChanged();
            RemoveSelectedGameCommand.NotifyCanExecuteChanged();
            RevealSelectedGameCommand.NotifyCanExecuteChanged();
            ToggleSelectedGameEnabledCommand.NotifyCanExecuteChanged();
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as an empty string, so the filter never sees null.
            if (!Set(ref _searchText, value ?? string.Empty))
            {
                return;
            }

            // Each real change of the query rebuilds the visible list at once.
            RefreshVisibleGames();
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => Set(ref _isEnabled, value);
    }

    public bool IsAutoServer
    {
        get => _isAutoServer;
        set
        {
            if (!Set(ref _isAutoServer, value))
            {
                return;
            }

            // IsManualServer is derived, so its binding needs its own notification.
            OnPropertyChanged(nameof(IsManualServer));
        }
    }

    public bool IsManualServer
    {
        get => !IsAutoServer;
        // Only setting true acts, switching from auto to manual; setting false does nothing, so
        // going back to auto relies on IsAutoServer being set to true.
        set
        {
            if (value && IsAutoServer)
            {
                IsAutoServer = false;
            }
        }
    }

    public ServerOptionItem? SelectedServer
    {
        get => _selectedServer;
        set => Set(ref _selectedServer, value);
    }

    public ConfiguredGameItem? SelectedGame
    {
        get => _selectedGame;
        set
        {
            if (!Set(ref _selectedGame, value))
            {
                return;
            }

            // These two commands check SelectedGame in their can-execute rules.
            RemoveSelectedGameCommand.NotifyCanExecuteChanged();
            RevealSelectedGameCommand.NotifyCanExecuteChanged();
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => Set(ref _errorMessage, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => Set(ref _statusMessage, value);
    }

    public string? RecommendedServerId
    {
        get => _recommendedServerId;
        private set => Set(ref _recommendedServerId, value);
    }

    public string? RecommendationReason
    {
        get => _recommendationReason;
        private set => Set(ref _recommendationReason, value);
    }

    public bool ShowUpgradeMessage
    {
        get => _showUpgradeMessage;
        private set => Set(ref _showUpgradeMessage, value);
    }

    public string? UpgradeMessage
    {
        get => _upgradeMessage;
        private set => Set(ref _upgradeMessage, value);
    }

    public bool RequiresAuthorization
    {
        get => _requiresAuthorization;
        private set
        {
            // Written by hand rather than through Set so that clearing the flag can first hide the
            // sign-in prompt before the change is announced.
            if (_requiresAuthorization == value)
            {
                return;
            }

            _requiresAuthorization = value;
            if (!value)
            {
                ShowAuthRequiredPrompt = false;
            }

            OnPropertyChanged(nameof(RequiresAuthorization));
            // The measurement commands are re-queried here, although their shared can-execute
            // check reads only the busy flags.
            MeasureCommand.NotifyCanExecuteChanged();
            GetRecommendationCommand.NotifyCanExecuteChanged();
        }
    }

    public bool ShowAuthRequiredPrompt
    {
        get => _showAuthRequiredPrompt;
        private set => Set(ref _showAuthRequiredPrompt, value);
    }

    public bool CanApplyGameBoost
    {
        get => _canApplyGameBoost;
        private set => Set(ref _canApplyGameBoost, value);
    }

    public bool HasVisibleGames => VisibleGames.Count > 0;
    public bool HasMeasurements => MeasurementResults.Count > 0;
    public bool IsComingSoonBuild => true;
    public System.Windows.Input.ICommand? OpenSettingsForAuthCommand => _openSettingsForAuthCommand;

    /// <summary>
    /// Clears whichever overlay is showing by writing the fields and raising notifications for each
    /// changed property.
    /// </summary>
    public void DismissOverlay()
    {
        if (_showAuthRequiredPrompt)
        {
            _showAuthRequiredPrompt = false;
            OnPropertyChanged(nameof(ShowAuthRequiredPrompt));
        }
        if (_showUpgradeMessage)
        {
            _showUpgradeMessage = false;
            _upgradeMessage = null;
            OnPropertyChanged(nameof(ShowUpgradeMessage));
            OnPropertyChanged(nameof(UpgradeMessage));
        }
    }

    public void SetRequiresAuthorization(bool requires)
    {
        RequiresAuthorization = requires;
    }

    public void SetOpenSettingsForAuthCommand(System.Windows.Input.ICommand command)
    {
        _openSettingsForAuthCommand = command ?? throw new ArgumentNullException(nameof(command));
        OnPropertyChanged(nameof(OpenSettingsForAuthCommand));
    }

    /// <summary>
    /// When false, ApplyCommand stays enabled but shows an upgrade message instead of applying.
    /// </summary>
    public void SetCanApplyGameBoost(bool canApply)
    {
        CanApplyGameBoost = canApply;
    }

    public async Task EnsureLoadedAsync()
    {
        if (IsComingSoonBuild)
        {
            return;
        }

        // Servers are loaded before games, and each list is fetched only while its collection is
        // empty, so repeat calls do not refetch.
        if (Servers.Count == 0)
        {
            await ExecuteRefreshServersAsync().ConfigureAwait(true);
        }

        if (ConfiguredGames.Count == 0)
        {
            await ExecuteScanGamesAsync().ConfigureAwait(true);
        }
    }

    private void ExecuteBack()
    {
        // Error and upgrade overlays are cleared before navigating away; the status line is left
        // as is.
        ErrorMessage = null;
        ShowUpgradeMessage = false;
        UpgradeMessage = null;
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnConnectionStateChanged(object? sender, VpnConnectionStateChangedEventArgs e)
    {
        // Other states are ignored, and Applied keeps its previous value, so a fresh connection
        // alone does not mark settings applied.
        if (e.NewState == VpnConnectionState.Connected)
        {
            UpdateRuntimeStateFromSettings();
        }
    }

    private bool CanExecuteMeasure()
    {
        return !IsMeasuring && !IsLoading;
    }

    private async Task ExecuteMeasureAsync()
    {
        // Without authorization the prompt is shown and nothing is measured.
        if (_requiresAuthorization)
        {
            ShowAuthRequiredPrompt = true;
            return;
        }

        IsMeasuring = true;
        ErrorMessage = null;
        ShowUpgradeMessage = false;
        UpgradeMessage = null;
        // Old rows are cleared before the request, so a failed run leaves the list empty rather
        // than stale.
        MeasurementResults.Clear();

        try
        {
            var target = BuildTargetAppsForMeasurement();
            var result = await _measureBoostUseCase.ExecuteAsync(target).ConfigureAwait(true);
            if (!result.IsSuccess)
            {
                // A failed result goes through HandleSubscriptionOrError, so plan-limit failures
                // open the upgrade overlay instead of the error line.
                HandleSubscriptionOrError(result.ErrorMessage, "Failed to measure latency.");
                return;
            }

            // Response is only read after IsSuccess, which is taken to mean it is set.
            foreach (var r in result.Response!.Results)
            {
                MeasurementResults.Add(new BoostMeasurementItem
                {
                    ServerId = r.ServerId,
                    LatencyMs = r.LatencyMs,
                    JitterMs = r.JitterMs,
                    LossPct = r.LossPct,
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to measure Game Boost latency");
            ErrorMessage = "Failed to measure latency. Please try again.";
        }
        finally
        {
            // Resetting in finally re-enables both measurement commands on success, failure or
            // exception.
            IsMeasuring = false;
        }
    }

    private async Task ExecuteGetRecommendationAsync()
    {
        if (_requiresAuthorization)
        {
            ShowAuthRequiredPrompt = true;
            return;
        }

        // Uses IsLoading rather than IsMeasuring, so a recommendation request also blocks scanning
        // and server refresh.
        IsLoading = true;
        ErrorMessage = null;
        ShowUpgradeMessage = false;
        UpgradeMessage = null;
        // The previous recommendation is cleared first, so a failure never leaves an outdated
        // server id on screen.
        RecommendedServerId = null;
        RecommendationReason = null;

        try
        {
            var target = BuildTargetAppsForMeasurement();
            // Targets the same process list as measurement and asks for the lowest-ping route.
            var result = await _getAiRouteUseCase.ExecuteAsync(target, preferLowestPing: true).ConfigureAwait(true);
            if (!result.IsSuccess)
            {
                HandleSubscriptionOrError(result.ErrorMessage, "Failed to get recommendation.");
                return;
            }

            RecommendedServerId = result.Response!.ServerId;
            RecommendationReason = result.Response.Reason;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get Game Boost recommendation");
            ErrorMessage = "Failed to get recommendation. Please try again.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ExecuteScanGamesAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var discovered = await _gameDiscoveryService.ScanInstalledGamesAsync().ConfigureAwait(true);
            // DiscoveredGames is replaced with the raw scan result, while ConfiguredGames is
            // merged so user edits survive.
            DiscoveredGames.Clear();
            foreach (var profile in discovered)
            {
                DiscoveredGames.Add(profile);
            }

            MergeDiscoveredGames(discovered);
            // Only a scan stamps LastScanUtc; every other save carries the earlier timestamp
            // forward.
            SaveSettings(lastScanUtc: DateTimeOffset.UtcNow);
            StatusMessage = $"Found {discovered.Count} installed games.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scan installed games");
            ErrorMessage = "Failed to scan installed games.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs synchronously because the file dialog is modal, and returns a completed task to fit
    /// AsyncRelayCommand.
    /// </summary>
    private Task ExecuteAddGameAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Executable (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false,
            Title = "Select game executable",
        };

        if (dialog.ShowDialog() != true)
        {
            return Task.CompletedTask;
        }

        try
        {
            // The picked file supplies the display name, process name, exe path and icon; the
            // entry is normalized here and normalized again inside UpsertConfiguredGame.
            var profile = _gameDiscoveryService.NormalizeEntry(new GameProfile
            {
                Id = string.Empty,
                DisplayName = Path.GetFileNameWithoutExtension(dialog.FileName),
                ProcessNames = new[] { Path.GetFileName(dialog.FileName) },
                PrimaryExePath = dialog.FileName,
                IconPath = dialog.FileName,
                IsEnabled = true,
                IsManual = true,
            });

            // If a game with the same normalized id already exists, its name and enabled flag are
            // kept and it becomes marked manual.
            UpsertConfiguredGame(profile, preserveState: true);
            SaveSettings();
            StatusMessage = $"{profile.DisplayName} added to Game Boost.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add manual Game Boost game");
            ErrorMessage = "Failed to add the selected game.";
        }

        return Task.CompletedTask;
    }

    private async Task ExecuteRefreshServersAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // The current selection's id is captured before Servers is cleared, so it can be
            // re-selected in the new list.
            var selectedServerId = SelectedServer?.Server.Id;
            var servers = await _getServersUseCase.ExecuteAsync(null).ConfigureAwait(true);
            var latencies = await _gameServerSelector.MeasureServersAsync(servers).ConfigureAwait(true);

            Servers.Clear();
            foreach (var server in servers)
            {
                // A server without a latency entry gets a null ping and is not marked as cached.
                latencies.TryGetValue(server.Id, out var latency);
                Servers.Add(new ServerOptionItem(
                    server,
                    latency?.PingMilliseconds,
                    latency?.FromCache == true));
            }

            // Re-selection matches ids case-insensitively; if the old server is gone,
            // SelectedServer becomes null and the fallback below picks one.
            if (!string.IsNullOrWhiteSpace(selectedServerId))
            {
                SelectedServer = Servers.FirstOrDefault(item => string.Equals(item.Server.Id, selectedServerId, StringComparison.OrdinalIgnoreCase));
            }

            if (SelectedServer is null && Servers.Count > 0)
            {
                // Picks the lowest ping, with unknown pings ranked last; for pings 40, unknown and
                // 25 the 25 ms server wins, and if all are unknown the first listed server is
                // chosen.
                SelectedServer = Servers.OrderBy(item => item.DisplayPing ?? int.MaxValue).First();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh Game Boost servers");
            ErrorMessage = "Failed to load servers.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ExecuteApplyAsync()
    {
        // Checked before validation, so a locked user sees the upgrade message even with invalid
        // settings.
        if (!CanApplyGameBoost)
        {
            ShowUpgradeMessage = true;
            UpgradeMessage = GetString("GameBoost.LockedNoCapability");
            return;
        }

        // Validation runs before IsApplying is set, so a validation failure changes no busy state.
        var validationError = await ValidateBeforeApplyAsync().ConfigureAwait(true);
        if (validationError is not null)
        {
            ErrorMessage = validationError;
            return;
        }

        IsApplying = true;
        ErrorMessage = null;
        StatusMessage = GetString("GameBoost.Applying");

        // Captured before SaveSettings overwrites them, so both failure paths can restore the
        // pre-apply records.
        var previousSettings = _userSettingsProvider.GameBoost;
        var previousRuntimeState = _userSettingsProvider.GameBoostRuntimeState;

        try
        {
            // Saving first means the reconnect below picks up the new settings; SaveSettings also
            // clears any earlier LastError.
            SaveSettings();

            // Reconnecting only happens when a session is up and its server is known; otherwise
            // the settings wait for the next connection.
            if (_connectionManager.CurrentState == VpnConnectionState.Connected &&
                _connectionManager.CurrentServer is { } currentServer)
            {
                // Reuses the live session's options so the reconnect changes nothing but the boost
                // settings, falling back to defaults when none are recorded.
                var options = _connectionManager.CurrentConnectionOptions ?? new ConnectionOptions();
                var result = await _connectUseCase.ExecuteAsync(currentServer, options).ConfigureAwait(true);
                if (!result.IsSuccess)
                {
                    _userSettingsProvider.GameBoost = previousSettings;
                    // The earlier runtime state is kept but marked not applied, and the connect
                    // error is recorded. BuildApplyStatusMessage gives LastError priority, so this
                    // error stays on screen until the next runtime update clears it.
                    _userSettingsProvider.GameBoostRuntimeState = previousRuntimeState with
                    {
                        Applied = false,
                        LastError = result.ErrorMessage,
                        UpdatedAtUtc = DateTimeOffset.UtcNow,
                    };
                    _userSettingsProvider.Save();
                    // The connect error is preferred for ErrorMessage, while the status line
                    // always shows the generic failure text.
                    ErrorMessage = result.ErrorMessage ?? GetString("GameBoost.ApplyFailed");
                    StatusMessage = GetString("GameBoost.ApplyFailed");
                    return;
                }

                // The reconnect carried the saved settings into the live session, so the state is
                // marked applied and an earlier "connect to apply" warning is dropped.
                _userSettingsProvider.GameBoostRuntimeState = _userSettingsProvider.GameBoostRuntimeState with
                {
                    Applied = true,
                    LastWarning = null,
                };
            }
            else
            {
                // Marks the state not applied and records a warning, which BuildApplyStatusMessage
                // shows in place of the generic not-applied text.
                UpdateRuntimeStateFromSettings(applied: false, lastWarning: "Saved. Connect to apply.");
            }

            StatusMessage = BuildApplyStatusMessage();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply Game Boost settings");
            // On an unexpected exception both records are restored unchanged, with no error
            // recorded in the runtime state.
            _userSettingsProvider.GameBoost = previousSettings;
            _userSettingsProvider.GameBoostRuntimeState = previousRuntimeState;
            _userSettingsProvider.Save();
            ErrorMessage = GetString("GameBoost.ApplyFailed");
            StatusMessage = GetString("GameBoost.ApplyFailed");
        }
        finally
        {
            // Resetting in finally re-enables every game-editing command whichever path ended the
            // apply.
            IsApplying = false;
        }
    }

    private void ExecuteRemoveSelectedGame()
    {
        if (SelectedGame is null)
        {
            return;
        }

        // Clearing the selection after removal re-queries the remove and reveal commands, which
        // then disable.
        ConfiguredGames.Remove(SelectedGame);
        SelectedGame = null;
        SaveSettings();
        RefreshVisibleGames();
    }

    private void ExecuteRevealSelectedGame()
    {
        var path = SelectedGame?.PrimaryExePath;
        // The path is checked on disk so the file browser is not opened for a file that no longer
        // exists.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        // The /select switch opens the containing folder with the executable highlighted.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
        {
            UseShellExecute = true,
        });
    }

    private void ExecuteToggleSelectedGameEnabled(ConfiguredGameItem? game)
    {
        if (game is null)
        {
            return;
        }

        // Flipped and saved at once; the save recomputes the enabled game count in the runtime
        // state.
        game.IsEnabled = !game.IsEnabled;
        SaveSettings();
    }

    /// <summary>
    /// Joins the process names of enabled games, deduplicated case-insensitively with the first
    /// spelling kept; games with a.exe and b.exe plus another with A.EXE give "a.exe,b.exe".
    /// </summary>
    private string BuildTargetAppsForMeasurement()
    {
        var enabledProcesses = ConfiguredGames
            .Where(game => game.IsEnabled)
            .SelectMany(game => game.ProcessNames)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // With no enabled games a fixed default target is measured instead of an empty list.
        if (enabledProcesses.Length == 0)
        {
            return "discord";
        }

        return string.Join(",", enabledProcesses);
    }

    private void HandleSubscriptionOrError(string? message, string staticMessage)
    {
        // Subscription errors go to the upgrade overlay with the server's own text, never to
        // ErrorMessage.
        if (_subscriptionErrorDetector.IsSubscriptionError(message))
        {
            ShowUpgradeMessage = true;
            UpgradeMessage = message;
            return;
        }

        // Other failures show the server message, or the fixed fallback text when it is blank.
        ErrorMessage = string.IsNullOrWhiteSpace(message) ? staticMessage : message;
    }

    private void LoadPersistedSettings()
    {
        var settings = _userSettingsProvider.GameBoost;
        _isEnabled = settings.Enabled;
        // Any mode other than Manual loads as auto.
        _isAutoServer = settings.ServerSelectionMode != GameBoostServerSelectionMode.Manual;

        ConfiguredGames.Clear();
        foreach (var profile in settings.ConfiguredGames)
        {
            var item = ConfiguredGameItem.FromProfile(profile);
            ConfiguredGames.Add(item);
            // The missing-file check runs in the background without being awaited, so loading is
            // not held up by disk checks.
            _ = RefreshMissingStateAsync(item);
        }

        RefreshVisibleGames();
        // Rebuilds the runtime record from the loaded settings, which also clears any stored
        // LastError at startup.
        UpdateRuntimeStateFromSettings();
    }

    private void MergeDiscoveredGames(IEnumerable<GameProfile> discovered)
    {
        foreach (var profile in discovered)
        {
            UpsertConfiguredGame(profile, preserveState: true);
        }

        // Called once after the loop, because updating an existing game does not rebuild the
        // visible list itself.
        RefreshVisibleGames();
    }

    /// <summary>
    /// Matches games by normalized id, case-insensitively; both callers pass preserveState as true.
    /// </summary>
    private void UpsertConfiguredGame(GameProfile profile, bool preserveState)
    {
        var normalized = _gameDiscoveryService.NormalizeEntry(profile);
        var existing = ConfiguredGames.FirstOrDefault(item => string.Equals(item.Id, normalized.Id, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            var item = ConfiguredGameItem.FromProfile(normalized);
            ConfiguredGames.Add(item);
            _ = RefreshMissingStateAsync(item);
            RefreshVisibleGames();
            return;
        }

        // With preserveState, a non-blank name and the enabled flag chosen by the user survive a
        // rescan.
        var displayName = preserveState && !string.IsNullOrWhiteSpace(existing.DisplayName)
            ? existing.DisplayName
            : normalized.DisplayName;
        var isEnabled = preserveState ? existing.IsEnabled : normalized.IsEnabled;
        // The manual flag is sticky: once either side is manual the merged entry stays manual.
        var isManual = existing.IsManual || normalized.IsManual;
        existing.UpdateFrom(normalized with
        {
            DisplayName = displayName,
            IsEnabled = isEnabled,
            IsManual = isManual,
        });

        // The exe path may have changed in the update, so its existence is checked again.
        _ = RefreshMissingStateAsync(existing);
    }

    private async Task<string?> ValidateBeforeApplyAsync()
    {
        // The game and server checks only apply when the boost is turned on; saving a disabled
        // setup needs neither.
        if (IsEnabled)
        {
            var enabledGames = ConfiguredGames.Where(game => game.IsEnabled).ToArray();
            if (enabledGames.Length == 0)
            {
                return GetString("GameBoost.ValidationNoGames");
            }
        }

        if (IsEnabled && !IsAutoServer && SelectedServer is null)
        {
            return GetString("GameBoost.ValidationNoServer");
        }

        // Missing flags are refreshed for enabled games, but a missing executable does not block
        // the apply.
        foreach (var game in ConfiguredGames.Where(item => item.IsEnabled))
        {
            var validation = await _gameDiscoveryService.ValidateGameAsync(game.PrimaryExePath).ConfigureAwait(true);
            game.IsMissing = validation.IsMissing;
        }

        return null;
    }

    /// <summary>
    /// Builds a complete settings record from the view state on each call, so every save overwrites
    /// the stored settings wholesale.
    /// </summary>
    private void SaveSettings(DateTimeOffset? lastScanUtc = null)
    {
        var settings = new GameBoostSettings
        {
            Enabled = IsEnabled,
            ServerSelectionMode = IsAutoServer ? GameBoostServerSelectionMode.Auto : GameBoostServerSelectionMode.Manual,
            ManualServerId = IsAutoServer ? null : SelectedServer?.Server.Id,
            ConfiguredGames = ConfiguredGames.Select(item => item.ToProfile()).ToArray(),
            LastScanUtc = lastScanUtc ?? _userSettingsProvider.GameBoost.LastScanUtc,
        };

        _userSettingsProvider.GameBoost = settings;
        _userSettingsProvider.Save();
        // Keeps the runtime record and status line in step with what was just saved.
        UpdateRuntimeStateFromSettings();
    }

    private void UpdateRuntimeStateFromSettings(bool? applied = null, string? lastWarning = null)
    {
        var enabledGameCount = ConfiguredGames.Count(item => item.IsEnabled);
        // A recorded apply error is cleared here, so it does not outlive the next save, apply or
        // connection; a failed reconnect records its error again after this update.
        var runtime = _userSettingsProvider.GameBoostRuntimeState with
        {
            Enabled = IsEnabled,
            LastError = null,
            Applied = applied ?? _userSettingsProvider.GameBoostRuntimeState.Applied,
            ActiveMainServerId = _connectionManager.CurrentServer?.Id,
            ActiveGameServerId = IsAutoServer
                ? (SelectedServer?.Server.Id ?? _connectionManager.CurrentServer?.Id)
                : SelectedServer?.Server.Id,
            ActiveProcessCount = enabledGameCount,
            LastWarning = lastWarning ?? _userSettingsProvider.GameBoostRuntimeState.LastWarning,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
        };

        _userSettingsProvider.GameBoostRuntimeState = runtime;
        StatusMessage = BuildApplyStatusMessage();
    }

    /// <summary>
    /// Chooses the status line by priority: recorded error, then disabled, then not applied
    /// (warning or default), then applied; enabled, applied, with three enabled games and no
    /// warning gives "Applied for 3 games."
    /// </summary>
    private string BuildApplyStatusMessage()
    {
        var runtime = _userSettingsProvider.GameBoostRuntimeState;
        if (!string.IsNullOrWhiteSpace(runtime.LastError))
        {
            return runtime.LastError!;
        }

        if (!runtime.Enabled)
        {
            return "Game Boost is disabled.";
        }

        if (!runtime.Applied)
        {
            return runtime.LastWarning ?? "Saved. Apply to update the current session.";
        }

        return runtime.LastWarning ?? $"Applied for {runtime.ActiveProcessCount} games.";
    }

    private async Task RefreshMissingStateAsync(ConfiguredGameItem item)
    {
        // Entries without an exe path keep their current missing flag.
        if (string.IsNullOrWhiteSpace(item.PrimaryExePath))
        {
            return;
        }

        // Resumes on the calling context, so IsMissing is set on the thread that owns the bound
        // item.
        var result = await _gameDiscoveryService.ValidateGameAsync(item.PrimaryExePath).ConfigureAwait(true);
        item.IsMissing = result.IsMissing;
    }

    private void RefreshVisibleGames()
    {
        VisibleGames.Clear();
        // The query is trimmed, so an all-space search shows every game.
        var query = (SearchText ?? string.Empty).Trim();
        // Names are matched by culture-aware comparison and process names ordinally, both
        // case-insensitive; the query "ar" over enabled "Arena" and disabled "Star Racer" lists
        // Arena first because enabled games sort ahead, then by name.
        foreach (var game in ConfiguredGames
                     .Where(game => string.IsNullOrWhiteSpace(query)
                                    || game.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                                    || game.PrimaryProcessName.Contains(query, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(game => game.IsEnabled)
                     .ThenBy(game => game.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            VisibleGames.Add(game);
        }

        // VisibleGames has no change handler, so HasVisibleGames is raised here after each
        // rebuild.
        OnPropertyChanged(nameof(HasVisibleGames));
    }
}
