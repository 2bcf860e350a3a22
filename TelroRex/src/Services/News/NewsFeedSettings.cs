using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace TelroRex.Services.News;

/// <summary>
/// The <c>NewsFeed</c> section of appsettings.json. Every provider is off and every list empty
/// unless the section says otherwise.
/// </summary>
public sealed record NewsFeedSettings
{
    /// <summary>
    /// A snapshot is stale only when it is strictly older than this; at exactly 6 hours it still
    /// counts as fresh.
    /// </summary>
    public TimeSpan CacheTtl { get; init; } = TimeSpan.FromHours(6);
    /// <summary>
    /// Caps the ranked feed before link checks and also sets the backend provider's limit, held to
    /// 200..2000.
    /// </summary>
    public int MaxTotalItems { get; init; } = 300;
    public int MaxItemsPerProvider { get; init; } = 30;
    public int MaxItemsPerProviderSteam { get; init; } = 30;
    public int MaxSummaryChars { get; init; } = 180;

    /// <summary>
    /// Empty by default; FromConfiguration may append the backend host.
    /// </summary>
    public IReadOnlyList<string> ApiHosts { get; init; } = [];
    public IReadOnlyList<string> CdnHosts { get; init; } = [];
    public TimeSpan HttpTimeout { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes per response, enforced by the shared downloader.
    /// </summary>
    public long MaxBytesPerResponse { get; init; } = 4 * 1024 * 1024;

    public bool EnableBackendReleases { get; init; }
    public int BackendMonthsAhead { get; init; } = 6;

    public bool EnableRss { get; init; }
    public IReadOnlyList<Uri> RssFeeds { get; init; } = [];

    public bool EnableCheapShark { get; init; }
    public decimal DealsMinSavingsPercent { get; init; } = 50;

    public bool EnableEpic { get; init; }
    public string EpicLocale { get; init; } = "en-US";
    public string EpicCountry { get; init; } = "US";

    public bool EnableSteam { get; init; }
    public bool EnableSteamNews { get; init; }
    public IReadOnlyList<int> SteamAppIds { get; init; } = [];
    public int SteamNewsMaxItemsPerApp { get; init; } = 3;
    public int SteamNewsMaxLength { get; init; } = 300;
    public bool EnableSteamSpecials { get; init; }
    public int SteamSpecialsMinDiscountPercent { get; init; } = 30;
    public IReadOnlyList<int> TrackedSteamAppIds { get; init; } = [];
    public string SteamCountry { get; init; } = "US";
    public string SteamLanguage { get; init; } = "english";

    public bool EnableStopGame { get; init; }
    public int StopGameMonthsAhead { get; init; } = 3;

    public bool EnableRAWG { get; init; }
    public string? RAWGApiKey { get; init; }
    public int RAWGMonthsAhead { get; init; } = 3;

    public bool EnableGOG { get; init; }
    public int GOGMinDiscountPercent { get; init; } = 30;

    public bool EnableIGDB { get; init; }
    public string? IGDBClientId { get; init; }
    public string? IGDBClientSecret { get; init; }

    public bool EnableIsThereAnyDeal { get; init; }
    public string? IsThereAnyDealApiKey { get; init; }

    public static NewsFeedSettings FromConfiguration(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // A missing section binds to null, and the defaults above are used instead.
        var settings = configuration.GetSection("NewsFeed").Get<NewsFeedSettings>() ?? new NewsFeedSettings();

        // The backend's host is read from the same places AddNewsFeed reads the backend address, so
        // the API host list never refuses the releases provider.
        var backendBase = Environment.GetEnvironmentVariable("PUBLIC_API_BASE")
                          ?? Environment.GetEnvironmentVariable("VPN_API_BASE_URL")
                          ?? configuration["VpnApi:BaseUrl"];
        return Uri.TryCreate(backendBase, UriKind.Absolute, out var backendUri)
            ? settings with { ApiHosts = [.. settings.ApiHosts, backendUri.Host] }
            : settings;
    }
}
