/*
 * Starts the WPF app: builds configuration from an optional appsettings.json plus environment
 * variables, registers file logging, the core services and the app's services and view models in
 * one container, then resolves and shows the main window. Startup then sets the UI language,
 * starts the tray and the support-reply poller, and initializes MainViewModel, in that order; an
 * exception in those steps is logged, shown in a message box and ends the app with exit code 1.
 * Exiting disposes the container.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelroRex.Core;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Infrastructure.Direct;
using TelroRex.Core.Domain.Entities;
using TelroRex.Services;
using TelroRex.Services.Networking;
using TelroRex.Services.Subscription;
using TelroRex.Services.News;
using TelroRex.ViewModels;
using TelroRex.ViewModels.Settings;

namespace TelroRex;

/// <summary>
/// The composition root: reads appsettings.json, sets up file logging, builds the one service
/// container, picks the UI language, shows MainWindow and starts the tray and the support-reply
/// poller.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds the container; OnExit handles that case.
    /// </summary>
    private ServiceProvider? _services;

    /// <summary>
    /// Configuration and container building sit outside the try, so a failure there is not shown in
    /// the message box.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Environment variables are added after the JSON file, so they override its values; a
        // missing file is allowed.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();

        var services = new ServiceCollection();
        ConfigureServices(services, configuration);
        _services = services.BuildServiceProvider();
        var logger = _services.GetRequiredService<ILogger<App>>();
        // The handler only logs and leaves Handled unset, so WPF's default handling of the
        // exception still applies.
        DispatcherUnhandledException += (_, args) => logger.LogError(args.Exception, "Unhandled UI exception");

        try
        {
            // ConfigureAwait(true) keeps each continuation on the UI thread, which the window and
            // tray calls below need.
            await ApplyLanguageAsync(_services).ConfigureAwait(true);

            // Resolving MainWindow also constructs MainViewModel, the connection manager and the
            // tray service it takes.
            var mainWindow = _services.GetRequiredService<MainWindow>();
            MainWindow = mainWindow;
            mainWindow.Show();

            var tray = _services.GetRequiredService<SystemTrayService>();
            tray.Initialize();
            tray.SetMainWindow(mainWindow);

            _services.GetRequiredService<SupportReplyNotificationService>().Start();

            // The gates follow the restored session's subscription.
            await _services.GetRequiredService<MainViewModel>().InitializeAsync().ConfigureAwait(true);
            logger.LogInformation("TelroRex started");
        }
        catch (Exception ex)
        {
            logger.LogCritical(ex, "Startup failed");
            MessageBox.Show(ex.Message, "TelroRex", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the tray icon, the poller and the engine session with the container.
        _services?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// The saved choice wins; without one the Windows language picks the closest supported one.
    /// </summary>
    private static async Task ApplyLanguageAsync(IServiceProvider services)
    {
        // Language storage is optional here: without a registered ILanguagePreferenceStorage the
        // saved choice is null.
        var saved = services.GetService<ILanguagePreferenceStorage>() is { } storage
            ? await storage.LoadLanguageAsync().ConfigureAwait(true)
            : null;
        // A blank or missing saved code falls back to the Windows UI language through
        // SystemLanguageResolver.
        var code = string.IsNullOrWhiteSpace(saved) ? SystemLanguageResolver.Resolve() : saved;
        services.GetRequiredService<ILocalizationManager>().SetCulture(code);
    }

    private static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Logs go to TelroRex\Logs under local app data; the file logger fills {Date}, giving one
        // log file per date.
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroRex", "Logs");
        // Registered under IConfiguration, the variable's static type, so services can take it as
        // a dependency.
        services.AddSingleton(configuration);
        services.AddLogging(builder => builder
            .SetMinimumLevel(LogLevel.Information)
            .AddFile(Path.Combine(logDirectory, "telrorex-{Date}.log")));

        services.AddTelroRexCore(configuration);

        // App services
        services.AddSingleton<ILocalizationManager, LocalizationManager>();
        services.AddSingleton<NotificationService>();
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<NotificationService>());
        services.AddSingleton<IPingService, TcpPingService>();
        services.AddSingleton<ISubscriptionCacheStorage, SubscriptionCacheFileStorage>();
        services.AddSingleton<SystemTrayService>();
        services.AddSingleton<SupportReplyNotificationService>();
        services.AddSingleton<ILanguagePreferenceStorage, LanguagePreferenceFileStorage>();
        services.AddSingleton<IProxyStreamingReconnectService, ProxyStreamingReconnectService>();
        services.AddNewsFeed(configuration);

        // Screens and the shell
        services.AddSingleton<ConnectionStatisticsViewModel>();
        services.AddSingleton<ConnectionViewModel>();
        services.AddSingleton<ServerListViewModel>();
        services.AddSingleton<HomeViewModel>();

        // Split traffic, Game Boost and Direct: the plan-denial detector, the relay choice Game
        // Boost's routing asks and the screens (Direct's helper folder is Direct:RuntimeDirectory)
        services.AddSingleton<ISubscriptionErrorDetector, SubscriptionErrorDetector>();
        services.AddSingleton<IGameServerSelector, GameServerSelector>();
        services.AddSingleton<SplitTrafficViewModel>();
        services.AddSingleton<GameBoostViewModel>();
        // DirectViewModel is built by hand because preferencesPath is passed as null alongside
        // four resolved services.
        services.AddSingleton(sp => new DirectViewModel(sp.GetRequiredService<IDirectModeService>(),
            sp.GetRequiredService<IVpnConnectionManager>(), sp.GetRequiredService<ILocalizationManager>(),
            preferencesPath: null, sp.GetRequiredService<IDirectDiagnosticsService>()));

        // Sign-in and Settings
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<ConnectionSettingsViewModel>();
        services.AddSingleton<AccountSettingsViewModel>();
        services.AddSingleton<DevicesViewModel>();
        services.AddSingleton<FamilySettingsViewModel>();
        services.AddSingleton<ParentalControlsViewModel>();
        // The current language is chosen by the UI culture's two-letter code when
        // SettingsViewModel is first resolved, falling back to the first language;
        // ActivatorUtilities fills the remaining constructor parameters from the container.
        services.AddSingleton(sp =>
        {
            var languages = Language.GetAllLanguages();
            var current = languages.FirstOrDefault(l => l.Code == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? languages[0];
            return ActivatorUtilities.CreateInstance<SettingsViewModel>(sp, languages, current);
        });
        services.AddSingleton<DiscoverViewModel>();
        services.AddSingleton<AboutViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
    }
}
