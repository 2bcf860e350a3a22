/*
 * Registers the news feed's components in the dependency injection container as singletons built
 * by factories, so each is created on first resolve and then shared. Settings come from the
 * container's IConfiguration, and the HTTP downloader built from them is handed to the store
 * catalog, every provider and the thumbnail cache. BuildProviders turns the settings' enable flags
 * and keys into the provider list, and the feed service gets that list together with the settings,
 * cache stores and downloader. Because all of these are singletons, configuration changes after
 * the first resolve do not rebuild them.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace TelroRex.Services.News;

public static class NewsFeedServiceExtensions
{
    /// <summary>
    /// Settings are read from the IConfiguration registered in the container; the argument is
    /// registered only when none is yet.
    /// </summary>
    public static IServiceCollection AddNewsFeed(this IServiceCollection services, IConfiguration configuration)
    {
        // The check comes before any registration, so a null argument leaves the collection
        // unchanged.
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        // The instance is registered under its static type IConfiguration, and only if no
        // IConfiguration registration exists yet, so a host's own configuration wins.
        services.TryAddSingleton(configuration);
        // AddHttpClient also registers IHttpClientFactory, which the downloader factory and
        // BuildProviders resolve as a required service.
        services.AddHttpClient(NewsHttpDownloader.ClientName);

        services.AddSingleton(sp => NewsFeedSettings.FromConfiguration(sp.GetRequiredService<IConfiguration>()));
        services.AddSingleton(sp => new NewsCacheFileStore(sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<NewsCacheFileStore>>()));
        services.AddSingleton<ReleaseDateSnapshotStore>();
        services.AddSingleton(sp =>
        {
            var http = sp.GetRequiredService<System.Net.Http.IHttpClientFactory>();
            var cfg = sp.GetRequiredService<NewsFeedSettings>();
            // Hosts, timeout and response size limit are taken from the settings once, when the
            // downloader is first resolved.
            return new NewsHttpDownloader(http, cfg.ApiHosts, cfg.CdnHosts, cfg.HttpTimeout, cfg.MaxBytesPerResponse);
        });

        // Initialize CheapShark store catalog (cache for 7 days since store listings don't change frequently)
        services.AddSingleton(sp =>
        {
            var downloader = sp.GetRequiredService<NewsHttpDownloader>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<CheapSharkStoreCatalog>>();
            return new CheapSharkStoreCatalog(downloader, logger, TimeSpan.FromDays(7));
        });

        // The list is built on the first resolve of the enumerable and reused afterwards, so
        // toggling an enable flag later has no effect until the container is rebuilt.
        services.AddSingleton<System.Collections.Generic.IEnumerable<INewsProvider>>(sp => BuildProviders(sp));
        // The constructor is internal, so the container is given a factory instead of activating it.
        services.AddSingleton(sp => new NewsFeedService(sp.GetRequiredService<NewsFeedSettings>(), sp.GetRequiredService<ILogger<NewsFeedService>>(),
            sp.GetRequiredService<NewsCacheFileStore>(), sp.GetRequiredService<ReleaseDateSnapshotStore>(),
            sp.GetRequiredService<NewsHttpDownloader>(), sp.GetRequiredService<System.Collections.Generic.IEnumerable<INewsProvider>>()));
        services.AddSingleton(sp =>
        {
            var downloader = sp.GetRequiredService<NewsHttpDownloader>();
            // GetService is used here rather than GetRequiredService, so the logger passed on is
            // null when no logging is registered.
            var logger = sp.GetService<Microsoft.Extensions.Logging.ILogger<NewsThumbnailCacheService>>();
            return new NewsThumbnailCacheService(downloader, logger);
        });

        // The same collection is returned so further registrations can be chained.
        return services;
    }

    /// <summary>
    /// Resolves its dependencies from the container, adds one provider for each enabled source
    /// whose required settings are present, and returns them in the order the checks appear; a
    /// disabled or incomplete source is skipped without an error.
    /// </summary>
    private static System.Collections.Generic.List<INewsProvider> BuildProviders(IServiceProvider sp)
    {
        var cfg = sp.GetRequiredService<NewsFeedSettings>();
        var downloader = sp.GetRequiredService<NewsHttpDownloader>();
        var httpFactory = sp.GetRequiredService<System.Net.Http.IHttpClientFactory>();
        var loggerFactory = sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
        var config = sp.GetRequiredService<IConfiguration>();
        var catalog = sp.GetRequiredService<CheapSharkStoreCatalog>();
        var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<NewsFeedService>>();

        var providers = new System.Collections.Generic.List<INewsProvider>();

        if (cfg.EnableBackendReleases)
        {
            // The first non-null source wins: the PUBLIC_API_BASE variable, then VPN_API_BASE_URL,
            // then the VpnApi:BaseUrl key, then the fixed default.
            var backendBase = Environment.GetEnvironmentVariable("PUBLIC_API_BASE")
                              ?? Environment.GetEnvironmentVariable("VPN_API_BASE_URL")
                              ?? config["VpnApi:BaseUrl"]
                              ?? "https://vpn-api.example";

            // Only an absolute https address is accepted; a relative, malformed or http value logs
            // a warning and leaves this provider out.
            if (Uri.TryCreate(backendBase, UriKind.Absolute, out var backendUri) &&
                string.Equals(backendUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                logger.LogInformation("Backend releases enabled: {BaseUrl} (months ahead: {Months})", backendUri, cfg.BackendMonthsAhead);
                var backendLogger = loggerFactory.CreateLogger<BackendUpcomingReleasesProvider>();
                providers.Add(new BackendUpcomingReleasesProvider(
                    downloader: downloader,
                    baseUrl: backendUri,
                    monthsAhead: cfg.BackendMonthsAhead,
                    maxItems: Math.Min(2000, Math.Max(cfg.MaxTotalItems, 200)),
                    logger: backendLogger));
            }
            else
            {
                logger.LogWarning("News backend releases disabled: invalid BaseUrl '{BaseUrl}'", backendBase);
            }
        }

        if (cfg.EnableRss)
        {
            providers.Add(new RssNewsProvider(downloader, cfg.RssFeeds, cfg.MaxItemsPerProvider, cfg.MaxSummaryChars));
        }

        if (cfg.EnableCheapShark)
        {
            providers.Add(new CheapSharkDealsProvider(
                downloader,
                catalog,
                cfg.MaxItemsPerProvider,
                minSavingsPercent: cfg.DealsMinSavingsPercent,
                storeIdsAllow: null));
        }

        if (cfg.EnableEpic)
        {
            providers.Add(new EpicPromotionsProvider(downloader, cfg.EpicLocale, cfg.EpicCountry, cfg.MaxItemsPerProvider));
        }

        // Steam news needs both Steam flags and at least one configured app id; with an empty list
        // no provider is added.
        if (cfg.EnableSteam && cfg.EnableSteamNews && cfg.SteamAppIds.Count > 0)
        {
            providers.Add(new SteamNewsProvider(downloader, cfg.SteamAppIds, cfg.SteamNewsMaxItemsPerApp, cfg.SteamNewsMaxLength, cfg.MaxSummaryChars));
        }

        // Specials need only the two Steam flags, with no app ids.
        if (cfg.EnableSteam && cfg.EnableSteamSpecials)
        {
            providers.Add(new SteamMultiCurrencySpecialsProvider(
                downloader,
                cfg.SteamLanguage,
                cfg.MaxItemsPerProviderSteam,
                cfg.SteamSpecialsMinDiscountPercent));
        }

        if (cfg.EnableSteam && cfg.TrackedSteamAppIds.Count > 0)
        {
            // Each tracked id is converted to uint, the type the app details provider takes.
            var tracked = cfg.TrackedSteamAppIds.Select(id => (uint)id).ToArray();
            providers.Add(new SteamAppDetailsProvider(downloader, tracked, cfg.SteamCountry, cfg.SteamLanguage));
        }

        if (cfg.EnableStopGame)
        {
            providers.Add(new StopGameReleaseCalendarProvider(
                downloader,
                cfg.MaxItemsPerProvider,
                cfg.StopGameMonthsAhead));
        }

        // An empty or whitespace key counts as missing, so enabling the source without a key adds
        // nothing.
        if (cfg.EnableRAWG && !string.IsNullOrWhiteSpace(cfg.RAWGApiKey))
        {
            providers.Add(new RAWGReleaseProvider(
                downloader,
                cfg.RAWGApiKey,
                cfg.RAWGMonthsAhead,
                cfg.MaxItemsPerProvider));
        }

        if (cfg.EnableGOG)
        {
            providers.Add(new GOGDealsProvider(
                downloader,
                cfg.MaxItemsPerProvider,
                cfg.GOGMinDiscountPercent));
        }

        // Both the client id and the secret must be non-blank before the auth service is created.
        if (cfg.EnableIGDB && !string.IsNullOrWhiteSpace(cfg.IGDBClientId) && !string.IsNullOrWhiteSpace(cfg.IGDBClientSecret))
        {
            // The auth service gets the HTTP client factory directly instead of the shared
            // downloader.
            var igdbAuth = new IGDBAuthService(httpFactory, cfg.IGDBClientId, cfg.IGDBClientSecret);
            providers.Add(new IGDBReleaseProvider(
                downloader,
                igdbAuth,
                cfg.IGDBClientId,
                cfg.RAWGMonthsAhead,
                cfg.MaxItemsPerProvider));
        }

        // As with the other keyed sources, a blank key disables this provider.
        if (cfg.EnableIsThereAnyDeal && !string.IsNullOrWhiteSpace(cfg.IsThereAnyDealApiKey))
        {
            providers.Add(new IsThereAnyDealProvider(
                downloader,
                cfg.IsThereAnyDealApiKey,
                cfg.MaxItemsPerProvider));
        }

        return providers;
    }
}
