using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Infrastructure.SingBox;
using TelroRex.Services.Networking;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels;

/// <summary>
/// ViewModel для списка серверов.
/// </summary>
public sealed class ServerListViewModel : ViewModelBase
{
    private readonly GetAvailableServersUseCase _getServersUseCase;
    private readonly ConnectToServerUseCase _connectUseCase;
    private readonly IPingService _pingService;
    private readonly IUserSettingsProvider _userSettingsProvider;
    private readonly ILogger<ServerListViewModel> _logger;

    private bool _isLoading;
    private VpnServerEntity? _selectedServer;
    private string? _errorMessage;
    private bool _isProxyMode;
    private bool _canUseProxyMode;
    private bool _canUseGameBoost;
    private string? _upgradeRequiredMessage;
    private ProxyModePolicy _proxyModePolicy;
    private bool _requiresAuthorization;
    private ICommand? _openSettingsForAuthCommand;
    private ICommand? _openUpgradeLinkCommand;
    private bool _showAuthRequiredPrompt;
    private string _proxyDomains = "discord.com\ntelegram.org\nwhatsapp.com";
    private string _searchFilter = string.Empty;
    private List<VpnServerEntity> _allServers = new();
    private ServerListOpenMode _currentMode = ServerListOpenMode.Browse;

    public ServerListViewModel(
        GetAvailableServersUseCase getServersUseCase,
        ConnectToServerUseCase connectUseCase,
        IPingService pingService,
        IUserSettingsProvider userSettingsProvider,
        ILogger<ServerListViewModel> logger)
    {
        _getServersUseCase = getServersUseCase ?? throw new ArgumentNullException(nameof(getServersUseCase));
        _connectUseCase = connectUseCase ?? throw new ArgumentNullException(nameof(connectUseCase));
        _pingService = pingService ?? throw new ArgumentNullException(nameof(pingService));
        _userSettingsProvider = userSettingsProvider ?? throw new ArgumentNullException(nameof(userSettingsProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Загружаем настройки режима прокси
        _proxyModePolicy = _userSettingsProvider.ProxyModePolicy;
        // The stored list is joined into one domain per line, which replaces the built-in default
        // in the field's initializer.
        _proxyDomains = string.Join("\n", _userSettingsProvider.ProxyDomains);

        FilteredServers = new ObservableCollection<VpnServerEntity>();

        LoadServersCommand = new AsyncRelayCommand(ExecuteLoadServersAsync);
        ConnectCommand = new AsyncRelayCommand(ExecuteConnectAsync, CanExecuteConnect);
        SelectServerCommand = new RelayCommand(ExecuteSelectServer, () => SelectedServer != null);
        GameBoostCommand = new RelayCommand(ExecuteGameBoost);
        SplitTrafficCommand = new RelayCommand(ExecuteSplitTraffic);

        _isProxyMode = false; // По умолчанию TUN (VPN)

        // Список загружается только по явному действию пользователя (кнопка «Обновить»), без автоматического запроса при открытии.
    }

    /// <summary>
    /// Событие выбора сервера для главной страницы.
    /// </summary>
    public event EventHandler<VpnServerEntity>? ServerSelected;

    /// <summary>
    /// Получает или задает режим открытия страницы серверов (Browse или Selection).
    /// </summary>
    public ServerListOpenMode CurrentMode
    {
        get => _currentMode;
        set
        {
            // The derived mode flags are raised only when the mode really changes.
            if (Set(ref _currentMode, value))
            {
                OnPropertyChanged(nameof(IsSelectionMode));
                OnPropertyChanged(nameof(IsBrowseMode));
            }
        }
    }

    /// <summary>
    /// Возвращает true, если режим Selection.
    /// </summary>
    public bool IsSelectionMode => _currentMode == ServerListOpenMode.Selection;

    /// <summary>
    /// Возвращает true, если режим Browse.
    /// </summary>
    public bool IsBrowseMode => _currentMode == ServerListOpenMode.Browse;

    /// <summary>
    /// Событие запроса открытия страницы Game Boost.
    /// </summary>
    public event EventHandler? GameBoostRequested;

    /// <summary>
    /// Событие запроса открытия страницы Split Traffic.
    /// </summary>
    public event EventHandler? SplitTrafficRequested;

    private void ExecuteGameBoost()
    {
        GameBoostRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ExecuteSplitTraffic()
    {
        SplitTrafficRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ExecuteSelectServer()
    {
        if (SelectedServer == null)
            return;

        _logger.LogInformation("Server selected for Home: {ServerName} ({Country})", SelectedServer.Name, SelectedServer.CountryCode);
        ServerSelected?.Invoke(this, SelectedServer);
    }

    public ObservableCollection<VpnServerEntity> FilteredServers { get; }

    /// <summary>
    /// Фильтр поиска: по имени, стране (локация) или коду страны.
    /// </summary>
    public string SearchFilter
    {
        get => _searchFilter;
        set
        {
            // A null value is stored as an empty string, so the filter never has to handle null.
            if (Set(ref _searchFilter, value ?? string.Empty))
            {
                ApplyFilter();
                OnPropertyChanged(nameof(HasServers));
            }
        }
    }

    /// <summary>
    /// This is false while loading, even when results from before are still listed.
    /// </summary>
    public bool HasServers => FilteredServers.Count > 0 && !IsLoading;

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            Set(ref _isLoading, value);
            ConnectCommand.NotifyCanExecuteChanged();
        }
    }

    public VpnServerEntity? SelectedServer
    {
        get => _selectedServer;
        set
        {
            if (Set(ref _selectedServer, value))
            {
                ConnectCommand.NotifyCanExecuteChanged();
                SelectServerCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => Set(ref _errorMessage, value);
    }

    /// <summary>
    /// Активен ли режим Proxy.
    /// </summary>
    public bool IsProxyMode
    {
        get => _isProxyMode;
        set
        {
            // При требовании авторизации — показать подсказку, переключение не менять
            if (value && _requiresAuthorization)
            {
                ShowAuthRequiredPrompt = true;
                _logger.LogInformation("Proxy mode blocked: authorization required");
                return;
            }
            // Если пытаются включить Proxy, но тариф не позволяет
            if (value && !_canUseProxyMode)
            {
                UpgradeRequiredMessage = GetString("Subscription.ProxyRequiresHigherPlan");
                _logger.LogInformation("Proxy mode blocked: Basic plan requires higher tariff");
                // The field is left unchanged and no change event is raised. A two-way bound
                // toggle may keep showing the new state until something reads the property again.
                return; // Не переключаем режим
            }
            
            if (Set(ref _isProxyMode, value))
            {
                OnPropertyChanged(nameof(IsVpnMode));
                OnPropertyChanged(nameof(ProxyOptionsVisible));
                OnPropertyChanged(nameof(ProxyDomainsVisible));

                // A successful switch, in either direction, clears any earlier upgrade message.
                UpgradeRequiredMessage = null;
            }
        }
    }

    /// <summary>
    /// Может ли пользователь использовать Proxy режим (не Basic).
    /// </summary>
    public bool CanUseProxyMode => _canUseProxyMode;

    /// <summary>
    /// Может ли пользователь использовать Game Boost.
    /// </summary>
    public bool CanUseGameBoost => _canUseGameBoost;

    /// <summary>
    /// Сообщение о необходимости повышения тарифа для использования функции.
    /// </summary>
    public string? UpgradeRequiredMessage
    {
        get => _upgradeRequiredMessage;
        private set => Set(ref _upgradeRequiredMessage, value);
    }

    /// <summary>
    /// Устанавливает доступность Proxy режима в зависимости от тарифа пользователя.
    /// </summary>
    public void SetCanUseProxyMode(bool canUse)
    {
        if (_canUseProxyMode == canUse)
            return;

        _canUseProxyMode = canUse;
        OnPropertyChanged(nameof(CanUseProxyMode));

        // Если Proxy недоступен, но включен — переключаем на VPN
        if (!canUse && _isProxyMode)
        {
            _isProxyMode = false;
            OnPropertyChanged(nameof(IsProxyMode));
            OnPropertyChanged(nameof(IsVpnMode));
            OnPropertyChanged(nameof(ProxyOptionsVisible));
            OnPropertyChanged(nameof(ProxyDomainsVisible));
        }
    }

    /// <summary>
    /// Устанавливает доступность Game Boost в зависимости от тарифа пользователя.
    /// </summary>
    public void SetCanUseGameBoost(bool canUse)
    {
        if (_canUseGameBoost == canUse)
            return;

        _canUseGameBoost = canUse;
        OnPropertyChanged(nameof(CanUseGameBoost));
    }

    /// <summary>
    /// Активен ли режим TUN (VPN).
    /// </summary>
    public bool IsVpnMode => !_isProxyMode;

    /// <summary>
    /// Видны ли настройки Proxy (только в Proxy режиме).
    /// </summary>
    public bool ProxyOptionsVisible => _isProxyMode;

    /// <summary>
    /// Видны ли настройки доменов (только при DomainMatch).
    /// </summary>
    public bool ProxyDomainsVisible => _isProxyMode && _proxyModePolicy == ProxyModePolicy.ProxyOnlyList;

    /// <summary>
    /// Политика режима прокси: 0 = Все трафик, 1 = По домену.
    /// </summary>
    public int ProxyModePolicyIndex
    {
        // Every value other than 1 maps to ProxyModePolicy.ProxyAll, so an out-of-range index falls
        // back to ProxyAll.
        get => _proxyModePolicy == ProxyModePolicy.ProxyOnlyList ? 1 : 0;
        set => ProxyModePolicy = value == 1 ? ProxyModePolicy.ProxyOnlyList : ProxyModePolicy.ProxyAll;
    }

    /// <summary>
    /// Список доменов для маршрутизации через прокси (по одному на строку).
    /// </summary>
    public string ProxyDomains
    {
        get => _proxyDomains;
        set
        {
            // Every change is saved at once. A text box bound per keystroke writes the settings on
            // each character.
            if (Set(ref _proxyDomains, value))
            {
                SaveProxyRoutingSettings();
            }
        }
    }

    /// <summary>
    /// Политика режима прокси.
    /// </summary>
    public ProxyModePolicy ProxyModePolicy
    {
        get => _proxyModePolicy;
        set
        {
            if (Set(ref _proxyModePolicy, value))
            {
                    OnPropertyChanged(nameof(ProxyDomainsVisible));
                    SaveProxyRoutingSettings();
            }
        }
    }

    public AsyncRelayCommand LoadServersCommand { get; }
    public AsyncRelayCommand ConnectCommand { get; }
    public RelayCommand SelectServerCommand { get; }
    public RelayCommand GameBoostCommand { get; }
    public RelayCommand SplitTrafficCommand { get; }

    private async Task ExecuteLoadServersAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            _logger.LogInformation("Loading server list");

            // ConfigureAwait(true) keeps the rest of the method on the UI thread, which
            // ApplyFilter and the bound properties need.
            var servers = await _getServersUseCase.ExecuteAsync(null).ConfigureAwait(true);
            _allServers = servers.ToList();
            ApplyFilter();

            // Запускаем измерение пинга в фоне, не блокируя отображение серверов
            _ = MeasurePingsAndUpdateServersAsync();

            // This logs the count from the use case result, not the number of servers left after
            // filtering.
            _logger.LogInformation("Loaded {Count} servers", servers.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load servers");
            ErrorMessage = "Failed to load servers. Please try again.";
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(HasServers));
        }
    }

    /// <summary>
    /// Замеряет TCP-пинг по каждому серверу и обновляет коллекцию (в фоне после показа списка).
    /// </summary>
    private async Task MeasurePingsAndUpdateServersAsync()
    {
        // The loop works on a snapshot because _allServers may be replaced by a reload while pings
        // are awaited. Results are written back by Id, so a server that is gone after a reload is
        // skipped instead of being put back.
        var servers = _allServers.ToList();
        if (servers.Count == 0) return;

        var timeout = TimeSpan.FromSeconds(3);
        foreach (var server in servers)
        {
            // Servers are pinged one at a time, so the total time grows with the list, up to 3
            // seconds for each server that does not answer. A port of zero or below falls back to
            // 443. ConfigureAwait(true) resumes on the UI thread (the load starts this method
            // there), so _allServers is never written while ApplyFilter enumerates it.
            var pingMs = await _pingService
                .TcpPingAsync(server.Endpoint, server.Port > 0 ? server.Port : 443, timeout)
                .ConfigureAwait(true);
            // A null result, such as a timeout or refused connection, leaves the entry unchanged.
            // The server keeps its earlier ping value rather than being cleared.
            if (pingMs.HasValue)
            {
                // The entity is a record, so a copy with the new ping replaces the old one. Both
                // _allServers and FilteredServers must get the copy, or the next ApplyFilter call
                // would bring back the old value.
                var updated = server with { PingMilliseconds = pingMs };
                var allIndex = _allServers.FindIndex(s => s.Id == server.Id);
                if (allIndex >= 0)
                    _allServers[allIndex] = updated;

                // FilteredServers is bound to the view, so it is changed only through the
                // dispatcher.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var filteredList = FilteredServers.ToList();
                    var idx = filteredList.FindIndex(s => s.Id == server.Id);
                    // The filter may have run again between the lookup and this write. The index
                    // and Id are checked once more so that a different server is never
                    // overwritten.
                    if (idx >= 0 && idx < FilteredServers.Count && FilteredServers[idx].Id == server.Id)
                        FilteredServers[idx] = updated;
                });
            }
        }
    }

    private void ApplyFilter()
    {
        // The text is trimmed, so a filter of only spaces counts as empty and shows every server.
        var term = (SearchFilter ?? string.Empty).Trim();
        // The collection is rebuilt on each filter change. This resets the indexes that the ping
        // update looks up by Id.
        FilteredServers.Clear();
        if (string.IsNullOrEmpty(term))
        {
            foreach (var s in _allServers)
                FilteredServers.Add(s);
            return;
        }

        // Both sides are upper-cased with the invariant culture, which makes the match
        // case-insensitive. For example, "de" matches a CountryCode of "DE". A null Name, Location
        // or CountryCode simply does not match.
        var upper = term.ToUpperInvariant();
        foreach (var s in _allServers)
        {
            if (s.Name?.ToUpperInvariant().Contains(upper) == true
                || s.Location?.ToUpperInvariant().Contains(upper) == true
                || s.CountryCode?.ToUpperInvariant().Contains(upper) == true)
                FilteredServers.Add(s);
        }
    }

    private bool CanExecuteConnect()
    {
        return SelectedServer != null && !IsLoading;
    }

    /// <summary>
    /// Требуется ли авторизация (отсутствует, истекла или недействительна подписка). При true подключение не выполняется, показывается подсказка о входе в профиль на вкладке ValreDor.
    /// </summary>
    public bool RequiresAuthorization
    {
        get => _requiresAuthorization;
        private set
        {
            if (_requiresAuthorization == value)
                return;
            _requiresAuthorization = value;
            // Once authorization is no longer required, the login prompt is hidden. Setting it
            // back to true does not show the prompt again until the user acts.
            if (!value)
                ShowAuthRequiredPrompt = false;
            OnPropertyChanged(nameof(RequiresAuthorization));
            // ConnectCommand's CanExecute does not read this flag. The refresh only keeps the
            // bound state current; a blocked connect is still handled inside ExecuteConnectAsync.
            ConnectCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Показывать ли оверлей-подсказку «нужна авторизация» с кнопкой «Перейти в настройки».
    /// </summary>
    public bool ShowAuthRequiredPrompt
    {
        get => _showAuthRequiredPrompt;
        private set => Set(ref _showAuthRequiredPrompt, value);
    }

    /// <summary>
    /// Команда перехода в настройки по кнопке в подсказке об авторизации.
    /// </summary>
    public System.Windows.Input.ICommand? OpenSettingsForAuthCommand => _openSettingsForAuthCommand;

    /// <summary>
    /// Скрыть оверлей (авторизация/повышение тарифа).
    /// </summary>
    public void DismissOverlay()
    {
        // The fields are changed directly because both setters are private and only raise events
        // on a change. Each event is raised only when something was actually showing.
        if (_showAuthRequiredPrompt)
        {
            _showAuthRequiredPrompt = false;
            OnPropertyChanged(nameof(ShowAuthRequiredPrompt));
        }

        if (!string.IsNullOrEmpty(_upgradeRequiredMessage))
        {
            _upgradeRequiredMessage = null;
            OnPropertyChanged(nameof(UpgradeRequiredMessage));
        }
    }

    /// <summary>
    /// Устанавливает, требуется ли авторизация для подключения (проверяется в ExecuteConnectAsync; подключение заблокировано при значении true).
    /// </summary>
    public void SetRequiresAuthorization(bool requires)
    {
        RequiresAuthorization = requires;
    }

    /// <summary>
    /// Задаёт команду перехода в настройки.
    /// </summary>
    public void SetOpenSettingsForAuthCommand(System.Windows.Input.ICommand command)
    {
        _openSettingsForAuthCommand = command ?? throw new ArgumentNullException(nameof(command));
        OnPropertyChanged(nameof(OpenSettingsForAuthCommand));
    }

    /// <summary>
    /// Команда открытия ссылки на оплату (Basic → повысить тариф).
    /// </summary>
    public void SetOpenUpgradeLinkCommand(System.Windows.Input.ICommand command)
    {
        _openUpgradeLinkCommand = command ?? throw new ArgumentNullException(nameof(command));
        OnPropertyChanged(nameof(OpenUpgradeLinkCommand));
    }

    public System.Windows.Input.ICommand? OpenUpgradeLinkCommand => _openUpgradeLinkCommand;

    private async Task ExecuteConnectAsync()
    {
        if (SelectedServer == null)
            return;

        // These checks repeat the ones in the IsProxyMode setter. The state can change after proxy
        // mode is chosen, for example when SetRequiresAuthorization is called later.
        if (_requiresAuthorization)
        {
            ShowAuthRequiredPrompt = true;
            return;
        }

        if (IsProxyMode && !_canUseProxyMode)
        {
            UpgradeRequiredMessage = GetString("Subscription.ProxyRequiresHigherPlan");
            _logger.LogInformation("Blocked connect in Proxy mode: Basic plan is TUN-only");
            return;
        }

        // IsLoading also turns off ConnectCommand, which stops a second connect from starting
        // while this one is running.
        IsLoading = true;
        ErrorMessage = null;
        UpgradeRequiredMessage = null;

        try
        {
            _logger.LogInformation("Connecting to server: {ServerId}", SelectedServer.Id);

            string[]? proxyDomains = null;
            // The domain list is sent only in proxy mode. In TUN mode ProxyDomains is null,
            // whatever the text box holds.
            if (IsProxyMode && !string.IsNullOrWhiteSpace(ProxyDomains))
            {
                proxyDomains = ProxyDomains.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(d => d.Trim())
                    .Where(d => !string.IsNullOrWhiteSpace(d))
                    .ToArray();
            }

            var result = await _connectUseCase.ExecuteAsync(SelectedServer, new ConnectionOptions
            {
                IsProxyMode = IsProxyMode,
                ProxyDomains = proxyDomains,
                ProxyModePolicy = ProxyModePolicy,
                ProxyYouTube = _userSettingsProvider.ProxyYouTube,
                ProxyTwitch = _userSettingsProvider.ProxyTwitch
            }).ConfigureAwait(true);

            if (!result.IsSuccess)
            {
                // Known error codes from the use case are mapped to localized text, compared
                // without regard to case. Any other error text is shown as received.
                ErrorMessage = string.Equals(result.ErrorMessage, "USER_BLOCKED", StringComparison.OrdinalIgnoreCase)
                    ? GetString("Home.AccountDisabled")
                    : string.Equals(result.ErrorMessage, "RATE_LIMIT_EXCEEDED", StringComparison.OrdinalIgnoreCase)
                    ? GetString("Home.RateLimitExceeded")
                    : string.Equals(result.ErrorMessage, "MARATHON_UDP_UNAVAILABLE", StringComparison.OrdinalIgnoreCase)
                    ? GetString("Home.MarathonUdpUnavailable")
                    : result.ErrorMessage;
                _logger.LogWarning("Connection failed: {Error}", result.ErrorMessage);
            }
            else
            {
                _logger.LogInformation("Successfully connected");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to server");
            ErrorMessage = "Connection failed. Please try again.";
        }
        finally
        {
            IsLoading = false;
            // HasServers depends on IsLoading but is not raised by its setter, so it is raised
            // here by hand.
            OnPropertyChanged(nameof(HasServers));
        }
    }

    /// <summary>
    /// Сохраняет настройки маршрутизации режима прокси.
    /// </summary>
    private void SaveProxyRoutingSettings()
    {
        _userSettingsProvider.ProxyModePolicy = _proxyModePolicy;

        // Lines are split on both CR and LF, so text from Windows and Unix both works. Blank lines
        // and surrounding spaces are dropped before saving. An empty text saves an empty list.
        var domains = _proxyDomains.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim())
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .ToArray();

        _userSettingsProvider.ProxyDomains = domains;
        _userSettingsProvider.Save();
    }
}
