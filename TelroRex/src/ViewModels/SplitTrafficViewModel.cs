/*
 * Loads and saves a split-traffic configuration: a server list, an on/off flag and five server ids
 * (Discord, games, streaming, social, default) edited through bindable properties.
 * ExecuteLoadConfigAsync fetches the servers, then the config, and copies the config into the
 * properties; ExecuteSaveConfigAsync packs the same properties into a SplitTrafficConfigRequest.
 * Both share IsLoading and the error state. A failure that the subscription detector classifies as
 * a subscription error shows UpgradeMessage instead of ErrorMessage and keeps save disabled until
 * a new load or BackCommand clears it.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using TelroRex.ViewModels;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Infrastructure.Api;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;
using TelroRex.Services.Subscription;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels;

/// <summary>
/// ViewModel for Split Traffic Configuration management.
/// </summary>
public sealed class SplitTrafficViewModel : ViewModelBase
{
    /// <summary>
    /// All five dependencies are required; the constructor throws on any null.
    /// </summary>
    private readonly GetSplitTrafficConfigUseCase _getConfigUseCase;
    private readonly SaveSplitTrafficConfigUseCase _saveConfigUseCase;
    private readonly GetAvailableServersUseCase _getServersUseCase;
    private readonly ISubscriptionErrorDetector _subscriptionErrorDetector;
    private readonly ILogger<SplitTrafficViewModel> _logger;

    /// <summary>
    /// Shared by load and save; while true, CanExecuteSave reports false.
    /// </summary>
    private bool _isLoading;
    private bool _isEnabled;
    private string? _errorMessage;
    /// <summary>
    /// The ids are copied from the loaded config and back into the save request as-is; nothing here
    /// checks them against the entries in Servers.
    /// </summary>
    private string? _discordServerId;
    private string? _gamesServerId;
    private string? _streamingServerId;
    private string? _socialServerId;
    private string? _defaultServerId;
    private bool _showUpgradeMessage;
    private string? _upgradeMessage;

    public SplitTrafficViewModel(
        GetSplitTrafficConfigUseCase getConfigUseCase,
        SaveSplitTrafficConfigUseCase saveConfigUseCase,
        GetAvailableServersUseCase getServersUseCase,
        ISubscriptionErrorDetector subscriptionErrorDetector,
        ILogger<SplitTrafficViewModel> logger)
    {
        _getConfigUseCase = getConfigUseCase ?? throw new ArgumentNullException(nameof(getConfigUseCase));
        _saveConfigUseCase = saveConfigUseCase ?? throw new ArgumentNullException(nameof(saveConfigUseCase));
        _getServersUseCase = getServersUseCase ?? throw new ArgumentNullException(nameof(getServersUseCase));
        _subscriptionErrorDetector = subscriptionErrorDetector ?? throw new ArgumentNullException(nameof(subscriptionErrorDetector));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Initialize collections
        Servers = new ObservableCollection<VpnServerEntity>();

        // Initialize commands
        LoadConfigCommand = new AsyncRelayCommand(ExecuteLoadConfigAsync);
        // The command re-asks CanExecuteSave only when NotifyCanExecuteChanged is called, which is
        // why the IsLoading and ShowUpgradeMessage setters call it.
        SaveConfigCommand = new AsyncRelayCommand(ExecuteSaveConfigAsync, CanExecuteSave);
        BackCommand = new RelayCommand(ExecuteBack);
    }

    #region Events

    /// <summary>
    /// Event raised when user wants to navigate back.
    /// </summary>
    public event EventHandler? BackRequested;

    #endregion

    #region Event Handlers

    private void ExecuteBack()
    {
        // Reset error states before navigating back
        ErrorMessage = null;
        // Clearing ShowUpgradeMessage makes save available again if the owner returns to this view
        // without reloading.
        ShowUpgradeMessage = false;
        UpgradeMessage = null;
        
        // Raised after the reset, so a handler already sees no error or upgrade message.
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Available servers for selection.
    /// </summary>
    public ObservableCollection<VpnServerEntity> Servers { get; }

    /// <summary>
    /// Whether data is being loaded.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // Notifies only on an actual change, so the save button state refreshes when loading
            // starts and when it ends.
            if (Set(ref _isLoading, value))
                SaveConfigCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Whether split traffic is enabled.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Unlike IsLoading, the notify call runs on every write, including writes of the same
            // value.
            Set(ref _isEnabled, value);
            SaveConfigCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Discord server ID.
    /// </summary>
    public string? DiscordServerId
    {
        get => _discordServerId;
        set
        {
            Set(ref _discordServerId, value);
            SaveConfigCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Games server ID.
    /// </summary>
    public string? GamesServerId
    {
        get => _gamesServerId;
        set
        {
            Set(ref _gamesServerId, value);
            SaveConfigCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Streaming server ID.
    /// </summary>
    public string? StreamingServerId
    {
        get => _streamingServerId;
        set
        {
            Set(ref _streamingServerId, value);
            SaveConfigCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Social server ID.
    /// </summary>
    public string? SocialServerId
    {
        get => _socialServerId;
        set
        {
            Set(ref _socialServerId, value);
            SaveConfigCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Default server ID.
    /// </summary>
    public string? DefaultServerId
    {
        get => _defaultServerId;
        set
        {
            Set(ref _defaultServerId, value);
            SaveConfigCommand.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Null means no error; it is cleared at the start of each load and save.
    /// </summary>
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => Set(ref _errorMessage, value);
    }

    /// <summary>
    /// Whether to show upgrade message (subscription required).
    /// </summary>
    public bool ShowUpgradeMessage
    {
        get => _showUpgradeMessage;
        private set
        {
            if (Set(ref _showUpgradeMessage, value))
                SaveConfigCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Upgrade message text shown when subscription is required.
    /// </summary>
    public string? UpgradeMessage
    {
        get => _upgradeMessage;
        private set => Set(ref _upgradeMessage, value);
    }


    /// <summary>
    /// Command to load configuration.
    /// </summary>
    public AsyncRelayCommand LoadConfigCommand { get; }

    /// <summary>
    /// Command to save configuration.
    /// </summary>
    public AsyncRelayCommand SaveConfigCommand { get; }

    /// <summary>
    /// Command to navigate back to settings.
    /// </summary>
    public RelayCommand BackCommand { get; }

    #endregion

    /// <summary>
    /// Executes the load configuration command.
    /// </summary>
    public async Task ExecuteLoadConfigAsync()
    {
        // IsLoading goes true first, which disables save at once; the earlier error and upgrade
        // state are cleared so a retry starts clean and save can become enabled again.
        IsLoading = true;
        ErrorMessage = null;
        ShowUpgradeMessage = false;
        UpgradeMessage = null;

        try
        {
            _logger.LogInformation("Loading split traffic configuration");

            // Load servers first
            var servers = await _getServersUseCase.ExecuteAsync().ConfigureAwait(true);
            // ConfigureAwait(true) resumes on the captured context, so when a load starts on the
            // UI thread, the bound ObservableCollection changes on that thread. The old list is
            // cleared only after the fetch returns; if the fetch throws, it stays.
            Servers.Clear();
            foreach (var server in servers)
            {
                Servers.Add(server);
            }

            // Load config
            var configResult = await _getConfigUseCase.ExecuteAsync().ConfigureAwait(true);

            // The result's ErrorMessage goes to UpgradeMessage or to ErrorMessage, never both, and
            // is logged as a warning either way. Returning here skips the property updates: a
            // failed config fetch after a successful server fetch leaves the new server list with
            // the previous selections.
            if (!configResult.IsSuccess)
            {
                if (_subscriptionErrorDetector.IsSubscriptionError(configResult.ErrorMessage))
                {
                    ShowUpgradeMessage = true;
                    UpgradeMessage = configResult.ErrorMessage;
                    _logger.LogInformation("Split Traffic requires Premium/Family subscription");
                }
                else
                {
                    ErrorMessage = configResult.ErrorMessage;
                }
                
                _logger.LogWarning("Failed to load config: {Error}", configResult.ErrorMessage);
                return;
            }

            // Update UI with loaded config
            var config = configResult.Response!;
            // Response is taken as non-null on success. Each assignment raises its own
            // notification when the value differs.
            IsEnabled = config.Enabled;
            DiscordServerId = config.DiscordServerId;
            GamesServerId = config.GamesServerId;
            StreamingServerId = config.StreamingServerId;
            SocialServerId = config.SocialServerId;
            DefaultServerId = config.DefaultServerId;

            _logger.LogInformation("Split traffic configuration loaded successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load split traffic configuration");
            // The catch covers both fetches; the user sees fixed text while the exception itself
            // is only logged.
            ErrorMessage = "Failed to load configuration. Please try again.";
        }
        finally
        {
            // Runs on success, on failure and on exception, so loading always ends; save is
            // enabled again unless a subscription error set ShowUpgradeMessage.
            IsLoading = false;
        }
    }

    private bool CanExecuteSave()
    {
        // Saving stays blocked during a load or save and after a subscription error. Both setters
        // refresh the button state when they change.
        return !IsLoading && !ShowUpgradeMessage;
    }

    private async Task ExecuteSaveConfigAsync()
    {
        // Upgrade state is not reset here, because the command's CanExecute blocks save while
        // ShowUpgradeMessage is true.
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            _logger.LogInformation("Saving split traffic configuration");

            // The request captures the property values at the moment save starts; edits made while
            // the save is in progress are not included.
            var configDto = new SplitTrafficConfigRequest
            {
                Enabled = IsEnabled,
                DiscordServerId = DiscordServerId,
                GamesServerId = GamesServerId,
                StreamingServerId = StreamingServerId,
                SocialServerId = SocialServerId,
                DefaultServerId = DefaultServerId
            };

            var saveResult = await _saveConfigUseCase.ExecuteAsync(configDto).ConfigureAwait(true);

            // Failures are classified as in the load. A subscription error sets
            // ShowUpgradeMessage, which disables save until the next load or back navigation.
            if (!saveResult.IsSuccess)
            {
                if (_subscriptionErrorDetector.IsSubscriptionError(saveResult.ErrorMessage))
                {
                    ShowUpgradeMessage = true;
                    UpgradeMessage = saveResult.ErrorMessage;
                    _logger.LogInformation("Split Traffic save requires Premium/Family subscription");
                }
                else
                {
                    ErrorMessage = saveResult.ErrorMessage;
                }
                
                _logger.LogWarning("Failed to save config: {Error}", saveResult.ErrorMessage);
                return;
            }

            // On success nothing else changes, since the properties already hold the saved values.
            _logger.LogInformation("Split traffic configuration saved successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save split traffic configuration");
            ErrorMessage = "Failed to save configuration. Please try again.";
        }
        finally
        {
            // Always resets IsLoading, which re-enables save unless ShowUpgradeMessage became
            // true.
            IsLoading = false;
        }
    }
}
