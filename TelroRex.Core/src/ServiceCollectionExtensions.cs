/*
 * Registers the core services as singletons in one container. Several interfaces map to a single
 * concrete instance by resolving that instance in a factory: ApiHttpClient serves the auth context
 * and server time, VpnApiService serves ten repository and telemetry ports, and
 * SubscriptionService serves both the service and the gate interface, so state held by one object
 * is seen through all its interfaces. Options bind from the VpnApi and Srsp sections, and a few
 * plain settings are read when their factories first run.
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.Services;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Repositories;
using TelroRex.Core.Infrastructure.Api;
using TelroRex.Core.Infrastructure.Boost;
using TelroRex.Core.Infrastructure.Direct;
using TelroRex.Core.Infrastructure.Security;
using TelroRex.Core.Infrastructure.Settings;
using TelroRex.Core.Infrastructure.Srsp;
using TelroRex.Core.Infrastructure.Updates;
using TelroRex.Core.Infrastructure.Windows;

namespace TelroRex.Core;

/// <summary>
/// Core's part of the app's one service container: the backend client, the subscription gate,
/// updates, the SRSP engine and connect, Game Boost's routing part and Direct mode. The app adds
/// what lives in it: the subscription cache file, the relay selector and the screens.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTelroRexCore(this IServiceCollection services, IConfiguration configuration)
    {
        // Core: the backend client
        services.Configure<VpnApiOptions>(configuration.GetSection("VpnApi"));
        services.AddSingleton<ISecureTokenStorage>(_ => new SecureTokenStorage());
        services.AddSingleton<IAuthRefreshCoordinator, AuthRefreshCoordinator>();
        services.AddSingleton<ApiHttpClient>();
        // Resolving ApiHttpClient here, rather than registering the type again, keeps one instance
        // behind both interfaces; AddSingleton<IApiAuthContext, ApiHttpClient> would create a
        // separate client.
        services.AddSingleton<IApiAuthContext>(sp => sp.GetRequiredService<ApiHttpClient>());
        services.AddSingleton<IServerTimeProvider>(sp => sp.GetRequiredService<ApiHttpClient>());
        services.AddSingleton<VpnApiService>();
        // Each port is registered with a factory returning the one VpnApiService, so every
        // repository call lands on the same object.
        foreach (var port in new[]
                 {
                     typeof(IVpnServerRepository), typeof(IConnectionRepository), typeof(IAccountRepository),
                     typeof(IDeviceManagementRepository), typeof(IFamilyRepository), typeof(IParentalControlsRepository),
                     typeof(IUserPreferencesRepository), typeof(ISplitTrafficRepository), typeof(IGameBoostRepository),
                     typeof(ITrafficTelemetryReporter),
                 })
            services.AddSingleton(port, sp => sp.GetRequiredService<VpnApiService>());
        services.AddSingleton<ISubscriptionApiRepository, SubscriptionApiRepository>();
        services.AddSingleton<SubscriptionService>();
        services.AddSingleton<ISubscriptionService>(sp => sp.GetRequiredService<SubscriptionService>());
        services.AddSingleton<ISubscriptionGate>(sp => sp.GetRequiredService<SubscriptionService>());
        services.AddSingleton<AuthenticateUserUseCase>();
        services.AddSingleton<GetAvailableServersUseCase>();
        // Update check and download share the named client "UpdateDownload"; the website's
        // address is a setting.
        services.AddHttpClient("UpdateDownload");
        // Updates:WebsiteBaseUrl is read when this factory first runs; when the setting is absent
        // the built-in address is used.
        services.AddSingleton<IWebsiteUpdateMetadataService>(sp => new WebsiteUpdateMetadataService(
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<ILogger<WebsiteUpdateMetadataService>>(),
            configuration["Updates:WebsiteBaseUrl"] ?? "https://vpn.example"));
        services.AddSingleton<IUpdateDownloadService, UpdateDownloadService>();

        // Core: the SRSP engine and connect
        services.Configure<SrspOptions>(configuration.GetSection("Srsp"));
        // Load runs once, when the provider is first resolved; every consumer then shares that
        // result.
        services.AddSingleton<IUserSettingsProvider>(_ => UserSettingsProvider.Load());
        services.AddSingleton<ISrspDaemonProcess, SrspDaemonProcess>();
        services.AddSingleton<ISrspControlPipeClient, SrspControlPipeClient>();
        services.AddSingleton<ISrspStartupProbe, SrspStartupProbe>();
        services.AddSingleton<ISrspTunReadinessProbe, SrspTunReadinessProbe>();
        // SrspSessionManager is what every IVpnConnectionManager consumer gets, as one shared
        // instance.
        services.AddSingleton<IVpnConnectionManager, SrspSessionManager>();
        services.AddSingleton<ConnectToServerUseCase>();

        // Core: Game Boost's routing part, split traffic, boost measurement and Direct mode
        services.AddSingleton<IGameDiscoveryService, GameDiscoveryService>();
        services.AddSingleton<IGameBoostConfigBuilder, GameBoostConfigBuilder>();
        services.AddSingleton<GetSplitTrafficConfigUseCase>();
        services.AddSingleton<SaveSplitTrafficConfigUseCase>();
        services.AddSingleton<ILocalProbeEngine, TcpLocalProbeEngine>();
        services.AddSingleton<MeasureBoostUseCase>();
        services.AddSingleton<GetBoostAiRouteUseCase>();
        // The runtime folder comes from Direct:RuntimeDirectory and defaults to the relative path
        // "direct"; both Direct services below share this one runtime, each paired with its own
        // Windows backend created inline.
        services.AddSingleton<IDirectRuntime>(_ => new DirectRuntime(configuration["Direct:RuntimeDirectory"] ?? "direct"));
        services.AddSingleton<IDirectModeService>(sp => new DirectModeService(sp.GetRequiredService<IDirectRuntime>(), new WindowsDirectBackend()));
        services.AddSingleton<IDirectDiagnosticsService>(sp => new DirectDiagnosticsService(sp.GetRequiredService<IDirectRuntime>(), new WindowsDirectDiagnosticBackend()));

        return services;
    }
}
