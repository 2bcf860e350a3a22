using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;
using TelroRex.Services;
using TelroRex.Utilities;

namespace TelroRex.ViewModels;

/// <summary>
/// The shell: holds the screens, switches <see cref="CurrentView"/> between them, wires their
/// events and applies the plan gates from the subscription.
/// </summary>
public sealed class MainViewModel : ViewModelBase
{
    private readonly ISubscriptionService _subscriptionService;
    private readonly AuthenticateUserUseCase _authenticateUseCase;
    private readonly ILogger<MainViewModel> _logger;
    private object? _currentView;

    public MainViewModel(
        HomeViewModel home,
        SplitTrafficViewModel splitTraffic,
        GameBoostViewModel gameBoost,
        DirectViewModel direct,
        LoginViewModel login,
        SettingsViewModel settings,
        AuthenticateUserUseCase authenticateUseCase,
        IApiAuthContext authContext,
        ILanguagePreferenceStorage languageStorage,
        DiscoverViewModel discover,
        AboutViewModel about,
        NotificationService notificationService,
        ISubscriptionService subscriptionService,
        ILocalizationManager localizationManager,
        IConfiguration configuration,
        ILogger<MainViewModel> logger)
    {
        Home = home ?? throw new ArgumentNullException(nameof(home));
        SplitTraffic = splitTraffic ?? throw new ArgumentNullException(nameof(splitTraffic));
        GameBoost = gameBoost ?? throw new ArgumentNullException(nameof(gameBoost));
        Direct = direct ?? throw new ArgumentNullException(nameof(direct));
        Discover = discover ?? throw new ArgumentNullException(nameof(discover));
        About = about ?? throw new ArgumentNullException(nameof(about));
        ArgumentNullException.ThrowIfNull(notificationService);
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        ArgumentNullException.ThrowIfNull(localizationManager);
        ArgumentNullException.ThrowIfNull(configuration);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        Notifications = notificationService.Notifications;
        NavigateToHomeCommand = new RelayCommand(() => NavigateTo(Home));
        NavigateToDiscoverCommand = new RelayCommand(() => NavigateTo(Discover));
        NavigateToAboutCommand = new RelayCommand(() => NavigateTo(About));
        Home.Servers.SetOpenUpgradeLinkCommand(new RelayCommand(() => ExternalUrlService.OpenManageSubscription(configuration)));

        // Split traffic and Game Boost open from the server list and return there; Direct from the
        // sidebar. Split traffic loads its servers and saved choice each time it opens.
        NavigateToGameBoostCommand = new RelayCommand(OpenGameBoost);
        NavigateToDirectCommand = new RelayCommand(() => NavigateTo(Direct));
        Home.Servers.GameBoostRequested += (_, _) => OpenGameBoost();
        Home.Servers.SplitTrafficRequested += (_, _) =>
        {
            NavigateTo(SplitTraffic);
            SplitTraffic.LoadConfigCommand.Execute(null);
        };
        SplitTraffic.BackRequested += (_, _) => NavigateTo(Home);
        GameBoost.BackRequested += (_, _) => NavigateTo(Home);

        // Texts built in code (the transport subtitle) follow a language switch.
        localizationManager.CultureChanged += (_, _) => UiDispatcher.BeginInvoke(Home.Connection.OnUiCultureChanged);

        // Sign-in: the Login screen until a session exists; Settings' Account section embeds the
        // same view model. Logging out or a session revoked by the backend returns to it.
        Login = login ?? throw new ArgumentNullException(nameof(login));
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _authenticateUseCase = authenticateUseCase ?? throw new ArgumentNullException(nameof(authenticateUseCase));
        NavigateToSettingsCommand = new RelayCommand(() => NavigateTo(Settings));
        Home.Servers.SetOpenSettingsForAuthCommand(new RelayCommand(() =>
        {
            Settings.ActiveSection = SettingsViewModel.SettingsSection.Account;
            NavigateTo(Settings);
        }));
        Settings.SetAccountLoginViewModel(Login);
        GameBoost.SetOpenSettingsForAuthCommand(NavigateToSettingsCommand);
        Login.LoginSuccessful += async (_, _) =>
        {
            Settings.SetHasValidSession(true);
            NavigateTo(Home);
            _ = Settings.LoadConnectionPrefsCommand.ExecuteAsync(null);
            await InitializeGatesAsync().ConfigureAwait(true);
        };
        Settings.Account.LogoutRequested += async (_, _) =>
        {
            try
            {
                await _authenticateUseCase.LogoutAsync("logout.user").ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Logout failed");
            }

            ShowSignedOut();
        };
        ArgumentNullException.ThrowIfNull(authContext);
        authContext.AccessRevoked += (_, _) => UiDispatcher.BeginInvoke(ShowSignedOut);
        ArgumentNullException.ThrowIfNull(languageStorage);
        Settings.OnLanguageChanged += (_, language) =>
        {
            localizationManager.SetCulture(language.Code);
            _ = languageStorage.SaveLanguageAsync(language.Code);
        };

        // Signed out until the saved session is restored: the sign-in gates are closed from the start.
        ShowSignedOut();
    }

    public HomeViewModel Home { get; }

    public SplitTrafficViewModel SplitTraffic { get; }

    public GameBoostViewModel GameBoost { get; }

    public DirectViewModel Direct { get; }

    public LoginViewModel Login { get; }

    public SettingsViewModel Settings { get; }
    public DiscoverViewModel Discover { get; }

    public AboutViewModel About { get; }

    /// <summary>The toasts MainWindow shows.</summary>
    public ObservableCollection<AppNotification> Notifications { get; }

    /// <summary>The screen view model the window's ContentControl shows through its DataTemplate.</summary>
    public object? CurrentView
    {
        get => _currentView;
        private set
        {
            if (Set(ref _currentView, value))
            {
                OnPropertyChanged(nameof(IsHomeActive));
                OnPropertyChanged(nameof(IsSettingsActive));
                OnPropertyChanged(nameof(IsGameBoostActive));
                OnPropertyChanged(nameof(IsDirectActive));
                OnPropertyChanged(nameof(IsDiscoverActive));
                OnPropertyChanged(nameof(IsAboutActive));
            }
        }
    }

    public bool IsHomeActive => ReferenceEquals(_currentView, Home);

    public bool IsGameBoostActive => ReferenceEquals(_currentView, GameBoost);

    public bool IsDirectActive => ReferenceEquals(_currentView, Direct);

    public bool IsSettingsActive => ReferenceEquals(_currentView, Settings);

    public bool IsDiscoverActive => ReferenceEquals(_currentView, Discover);

    public bool IsAboutActive => ReferenceEquals(_currentView, About);

    public ICommand NavigateToHomeCommand { get; }

    public ICommand NavigateToGameBoostCommand { get; }

    public ICommand NavigateToDirectCommand { get; }

    public ICommand NavigateToDiscoverCommand { get; }

    public ICommand NavigateToAboutCommand { get; }

    /// <summary>Opens Settings from the sidebar, the tray and the sign-in prompts.</summary>
    public ICommand? NavigateToSettingsCommand { get; }

    /// <summary>
    /// Restores the saved session once the window is up; its LoginSuccessful opens Home and the
    /// gates, and without one the Login screen stays.
    /// </summary>
    public Task InitializeAsync() => Login.TryRestoreSessionAsync();

    /// <summary>
    /// Reads the subscription of the signed-in account and opens or closes the gates it decides:
    /// connecting needs an active plan, proxy mode and Game Boost need a plan that includes them.
    /// </summary>
    private async Task InitializeGatesAsync()
    {
        SubscriptionInfo? subscription = null;
        try
        {
            subscription = await _subscriptionService.RefreshCurrentSubscriptionAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read the subscription");
        }

        ApplySubscription(subscription);
    }

    private void ApplySubscription(SubscriptionInfo? subscription)
    {
        Home.Servers.SetRequiresAuthorization(subscription is null || !subscription.IsActive());
        Home.Servers.SetCanUseProxyMode(subscription?.HasProxyAccess() == true);
        Home.Servers.SetCanUseGameBoost(subscription?.HasGameBoostAccess() == true);
        GameBoost.SetRequiresAuthorization(subscription is null || !subscription.IsActive());
        GameBoost.SetCanApplyGameBoost(subscription?.HasGameBoostAccess() == true);
        Settings.SetCanUseFamilySection(subscription?.HasFamilyPlusAccess() == true);
        Settings.Account.ApplySubscriptionInfo(subscription, clearWhenMissing: true);
    }

    private void OpenGameBoost()
    {
        NavigateTo(GameBoost);
        _ = GameBoost.EnsureLoadedAsync();
    }

    private void ShowSignedOut()
    {
        Settings.SetHasValidSession(false);
        ApplySubscription(null);
        NavigateTo(Login);
    }

    /// <summary>
    /// The screen left behind is deactivated and the new one activated, so only the shown screen
    /// runs its timers and loads.
    /// </summary>
    private void NavigateTo(object viewModel)
    {
        if (ReferenceEquals(_currentView, viewModel))
            return;

        (_currentView as IActivatableViewModel)?.Deactivate();
        CurrentView = viewModel;
        if (viewModel is IActivatableViewModel activatable)
            _ = activatable.ActivateAsync();
    }

    /// <summary>Called when the window closes for good.</summary>
    public void Shutdown() => (_currentView as IActivatableViewModel)?.Deactivate();
}
