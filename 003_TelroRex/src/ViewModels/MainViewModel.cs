using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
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
    private readonly ILogger<MainViewModel> _logger;
    private object? _currentView;

    public MainViewModel(
        HomeViewModel home,
        DiscoverViewModel discover,
        AboutViewModel about,
        NotificationService notificationService,
        ISubscriptionService subscriptionService,
        ILocalizationManager localizationManager,
        IConfiguration configuration,
        ILogger<MainViewModel> logger)
    {
        Home = home ?? throw new ArgumentNullException(nameof(home));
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

        // Texts built in code (the transport subtitle) follow a language switch.
        localizationManager.CultureChanged += (_, _) => UiDispatcher.BeginInvoke(Home.Connection.OnUiCultureChanged);

        NavigateTo(Home);
    }

    public HomeViewModel Home { get; }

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
                OnPropertyChanged(nameof(IsHomeActive));
        }
    }

    public bool IsHomeActive => ReferenceEquals(_currentView, Home);

    public ICommand NavigateToHomeCommand { get; }

    public ICommand NavigateToDiscoverCommand { get; }

    public ICommand NavigateToAboutCommand { get; }

    /// <summary>
    /// Opens Settings from the tray and the sign-in prompts; null while no Settings screen is in
    /// the build, which the callers allow for.
    /// </summary>
    public ICommand? NavigateToSettingsCommand { get; }

    /// <summary>
    /// Reads the subscription once the window is up and opens or closes the gates it decides:
    /// connecting needs an active plan, proxy mode and Game Boost need a plan that includes them.
    /// </summary>
    public async Task InitializeAsync()
    {
        SubscriptionInfo? subscription = null;
        try
        {
            subscription = await _subscriptionService.GetCurrentSubscriptionAsync().ConfigureAwait(true);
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
