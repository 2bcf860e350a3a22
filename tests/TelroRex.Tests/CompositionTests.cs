/*
 * Builds a DI container the way the app's startup does for its non-WPF services, then resolves a
 * list of use cases and ports to prove every dependency is registered. ValidateOnBuild makes
 * BuildServiceProvider throw if any registered service has a constructor parameter the container
 * cannot supply. The loop then resolves each listed type one by one.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TelroRex.Core;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Repositories;
using TelroRex.Core.Infrastructure.Direct;
using TelroRex.Services;
using TelroRex.Services.Networking;
using TelroRex.Services.News;

namespace TelroRex.Tests;

/// <summary>
/// The app's container on its WPF-free part: Core's registrations as App.ConfigureServices adds
/// them, with the app services Core's classes ask for.
/// </summary>
public sealed class CompositionTests
{
    [Fact]
    public void The_app_container_builds_every_core_service_the_screens_ask_for()
    {
        // AddTelroRexCore and AddNewsFeed both receive this configuration, which holds only the
        // API base URL.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["VpnApi:BaseUrl"] = "http://127.0.0.1:1" })
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging();
        services.AddTelroRexCore(configuration);
        // These three lines add app-side implementations that Core's classes ask for, registered
        // as the app does.
        services.AddSingleton<ISubscriptionCacheStorage, SubscriptionCacheFileStorage>();
        services.AddSingleton<IPingService, TcpPingService>();
        services.AddSingleton<IGameServerSelector, GameServerSelector>();
        services.AddNewsFeed(configuration);

        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        // GetRequiredService throws when a type is not registered, so a failure names the missing
        // type in its exception; NotNull only adds a guard against a null result.
        foreach (var type in new[]
                 {
                     typeof(AuthenticateUserUseCase), typeof(GetAvailableServersUseCase), typeof(ConnectToServerUseCase),
                     typeof(IVpnConnectionManager), typeof(IApiAuthContext), typeof(IAccountRepository),
                     typeof(IDeviceManagementRepository), typeof(IFamilyRepository), typeof(IParentalControlsRepository),
                     typeof(IUserPreferencesRepository), typeof(ITrafficTelemetryReporter), typeof(GetSplitTrafficConfigUseCase),
                     typeof(SaveSplitTrafficConfigUseCase), typeof(MeasureBoostUseCase), typeof(GetBoostAiRouteUseCase),
                     typeof(IGameDiscoveryService), typeof(IDirectModeService), typeof(IDirectDiagnosticsService),
                     typeof(IWebsiteUpdateMetadataService), typeof(IUpdateDownloadService), typeof(NewsFeedService),
                 })
            Assert.NotNull(provider.GetRequiredService(type));
    }
}
