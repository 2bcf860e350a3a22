/*
 * Queries Steam's featuredcategories once per region in Regions and merges the specials items by
 * app id into one deal card per game, holding that game's price in each region's currency. The
 * deals dictionary is the state shared across the region loop. The first region that lists an app
 * fixes the card's title, discount, end time and thumbnail, and later regions only fill in their
 * own price field. After the top deals by discount are taken, one further us request adds release
 * cards, but only for apps in TopUpcomingAppIds. A failed region download is skipped, and a
 * failure in the release part drops those cards while the deals are kept.
 */
using System.Linq;
using System.Text.Json;

namespace TelroRex.Services.News;

/// <summary>
/// Несколько регионов Steam (cc=) агрегированы в одну ленту Special offers:
/// цены по регионам (RUB/USD/EUR/CNY) в одной карточке, топ «Ожидается» — только из us.
/// </summary>
internal sealed class SteamMultiCurrencySpecialsProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly string _lang;
    private readonly int _maxItemsPerCategory;
    private readonly int _minDiscountPercent;

    /// <summary>
    /// The order matters: ru is queried first, so its items seed the cards, and the currency string
    /// picks the price property in the switch.
    /// </summary>
    private static readonly (string Region, string Currency)[] Regions = new[]
    {
        ("ru", "RUB"),
        ("us", "USD"),
        ("de", "EUR"),
        ("cn", "CNY"),
    };

    /// <summary>
    /// Anticipated PC games whose Steam pages feed the upcoming cards; apps outside this set are
    /// left to the release providers.
    /// </summary>
    internal static readonly HashSet<uint> TopUpcomingAppIds =
    [
        1030300, // Hollow Knight: Silksong
        2868840, // Slay the Spire 2
        1962700, // Subnautica 2
        3065800, // Marathon
        1285190, // Borderlands 4
        1145350, // Hades II
    ];

    public SteamMultiCurrencySpecialsProvider(
        NewsHttpDownloader downloader,
        string language,
        int maxItemsPerCategory,
        int minDiscountPercent)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _lang = string.IsNullOrWhiteSpace(language) ? "english" : language.Trim();
        // The 1..40 limit applies only to deal cards; release cards are appended on top of it.
        _maxItemsPerCategory = Math.Clamp(maxItemsPerCategory, 1, 40);
        _minDiscountPercent = Math.Clamp(minDiscountPercent, 1, 95);
    }

    public string Name => "Steam Specials (4 currencies)";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var merged = new List<NewsItem>();
        // Keyed by app id so the same game seen in several regions ends up as one card.
        var deals = new Dictionary<uint, NewsItem>();

        foreach (var (region, currency) in Regions)
        {
            // The catch around the download swallows any exception, so this check before each
            // region is where a cancellation stops the loop.
            cancellationToken.ThrowIfCancellationRequested();
            var uri = new Uri(
                $"https://store.steampowered.com/api/featuredcategories/?cc={Uri.EscapeDataString(region)}&l={Uri.EscapeDataString(_lang)}",
                UriKind.Absolute);

            byte[] bytes;
            try
            {
                bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // The skipped region's price stays null on every card.
                continue;
            }

            // Parsing is outside the try, so a malformed body ends the whole fetch with an
            // exception.
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            if (!root.TryGetProperty("specials", out var specials)
                || !specials.TryGetProperty("items", out var items)
                || items.ValueKind != JsonValueKind.Array)
                continue;

            foreach (var it in items.EnumerateArray())
            {
                var id = GetUInt32(it, "id");
                var name = GetString(it, "name");
                if (id == 0 || string.IsNullOrWhiteSpace(name))
                    continue;

                var pct = GetInt32(it, "discount_percent");
                // The filter applies per region: a game at 50% in us but 10% in ru (minimum 20) is
                // skipped in ru, so its card is seeded from us and PriceRUB stays null.
                if (pct < _minDiscountPercent)
                    continue;

                var finalMinor = GetInt64(it, "final_price");
                // Converts minor units to major ones, so 1999 becomes 19.99; zero or missing gives
                // null.
                decimal? priceMajor = finalMinor > 0 ? finalMinor / 100m : null;
                var expUnix = GetInt64(it, "discount_expiration");
                DateTimeOffset? dealEnds = expUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(expUnix) : null;
                // The link carries no cc, so it is the same whichever region seeds the card.
                var link = new Uri(
                    $"https://store.steampowered.com/app/{id}/",
                    UriKind.Absolute);

                Uri? thumb = ParseThumbnail(it);

                // The first region wins: a different discount or end time reported by a later
                // region is not applied.
                if (!deals.TryGetValue(id, out var entry))
                {
                    entry = new NewsItem
                    {
                        Kind = NewsItemKind.Deal,
                        Title = name.Trim(),
                        Summary = $"-{pct}%",
                        Url = link,
                        Source = "store.steampowered.com",
                        PublishedAt = DateTimeOffset.MinValue,
                        StoreDisplay = "Steam",
                        StoreKey = "steam",
                        GameKey = $"steam:{id}",
                        SteamAppId = id,
                        DiscountPercent = pct,
                        SavingsPercent = pct,
                        DealEndsAt = dealEnds,
                        DealEndsAtUtc = dealEnds,
                        ThumbnailUrl = thumb,
                    };
                    deals[id] = entry;
                }

                // Each case builds a modified copy with `with`; only USD also fills the general
                // Price field.
                switch (currency)
                {
                    case "RUB":
                        entry = entry with { PriceRUB = priceMajor };
                        break;
                    case "USD":
                        entry = entry with { PriceUSD = priceMajor, Price = priceMajor };
                        break;
                    case "EUR":
                        entry = entry with { PriceEUR = priceMajor };
                        break;
                    case "CNY":
                        entry = entry with { PriceCNY = priceMajor };
                        break;
                }
                // The copy from `with` has to be stored again, or the price just set would be
                // lost.
                deals[id] = entry;
            }
        }

        // Ranks by the discount of the seeding region and keeps the first _maxItemsPerCategory
        // cards.
        var dealList = deals.Values
            .OrderByDescending(i => i.DiscountPercent ?? 0)
            .Take(_maxItemsPerCategory)
            .ToArray();
        merged.AddRange(dealList);

        // «Ожидается» — однократно из us
        try
        {
            var uri = new Uri(
                $"https://store.steampowered.com/api/featuredcategories/?cc=us&l={Uri.EscapeDataString(_lang)}",
                UriKind.Absolute);
            var bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            var seenIds = new HashSet<uint>();

            // Category order decides which listing's copy of an app is used, because seenIds keeps
            // only the first occurrence.
            foreach (var category in new[] { "coming_soon", "top_sellers", "new_releases" })
            {
                if (!root.TryGetProperty(category, out var cat)
                    || !cat.TryGetProperty("items", out var items)
                    || items.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var it in items.EnumerateArray())
                {
                    var id = GetUInt32(it, "id");
                    // An allowlisted app listed in both coming_soon and top_sellers yields one
                    // card.
                    if (id == 0 || !TopUpcomingAppIds.Contains(id) || seenIds.Contains(id))
                        continue;

                    var news = ParseReleaseItem(it, "us");
                    if (news is null)
                        continue;

                    merged.Add(news);
                    seenIds.Add(id);
                }
            }
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            // keep deals even if release categories fail
        }

        // Deal cards come first, followed by any release cards.
        return merged;
    }

    /// <summary>
    /// Builds a Release card with no prices or discount, and returns null when the id or name is
    /// missing.
    /// </summary>
    private NewsItem? ParseReleaseItem(JsonElement it, string cc)
    {
        var id = GetUInt32(it, "id");
        var name = GetString(it, "name");
        if (id == 0 || string.IsNullOrWhiteSpace(name))
            return null;

        var link = new Uri($"https://store.steampowered.com/app/{id}/", UriKind.Absolute);
        var thumb = ParseThumbnail(it);
        return new NewsItem
        {
            Kind = NewsItemKind.Release,
            Title = name.Trim(),
            Summary = "Скоро",
            Url = link,
            Source = "store.steampowered.com",
            PublishedAt = DateTimeOffset.MinValue,
            StoreDisplay = "Steam",
            StoreKey = "steam",
            GameKey = $"steam:{id}",
            IsUpcoming = true,
            SteamAppId = id,
            ThumbnailUrl = thumb,
        };
    }

    /// <summary>
    /// Tries the three image fields in order and accepts only an absolute https address, the same
    /// rule used for deals.
    /// </summary>
    private static Uri? ParseThumbnail(JsonElement it)
    {
        var raw = GetString(it, "small_capsule_image")
                  ?? GetString(it, "large_capsule_image")
                  ?? GetString(it, "header_image");
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var u))
            return null;
        if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return null;
        return u;
    }

    private static string? GetString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static int GetInt32(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : 0;

    private static long GetInt64(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : 0;

    /// <summary>
    /// A negative or oversized id fails TryGetUInt32 and reads as 0, so callers skip the item.
    /// </summary>
    private static uint GetUInt32(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetUInt32(out var v) ? v : 0;
}
