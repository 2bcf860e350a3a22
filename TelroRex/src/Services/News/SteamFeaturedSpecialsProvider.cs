/*
 * Downloads Steam's public featuredcategories JSON for one country and language and turns the
 * items of its specials section into deal cards. FetchAsync builds the request from the values
 * fixed in the constructor and downloads it through NewsHttpDownloader. It then drops unusable or
 * under-discounted items, sorts the rest by discount and returns at most _maxItems. The Get*
 * helpers read a property only when it has the expected JSON kind and return null or 0 otherwise,
 * so a missing id or discount counts as 0 and filters the item out.
 */
using System.Linq;
using System.Text.Json;

namespace TelroRex.Services.News;

/// <summary>
/// Публичный JSON Steam (featuredcategories): секция <c>specials</c> — промо / скидки с процентом.
/// </summary>
internal sealed class SteamFeaturedSpecialsProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    /// <summary>
    /// Sent as cc both in the API request and in every item link; a blank value becomes "US".
    /// </summary>
    private readonly string _cc;
    private readonly string _lang;
    private readonly int _maxItems;
    private readonly int _minDiscountPercent;

    public SteamFeaturedSpecialsProvider(
        NewsHttpDownloader downloader,
        string countryCode,
        string language,
        int maxItems,
        int minDiscountPercent)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _cc = string.IsNullOrWhiteSpace(countryCode) ? "US" : countryCode.Trim();
        _lang = string.IsNullOrWhiteSpace(language) ? "english" : language.Trim();
        // Clamped to 1..60, so 0 becomes 1 and 100 becomes 60.
        _maxItems = Math.Clamp(maxItems, 1, 60);
        // Clamped to 1..95, so an item with a 0% discount never passes the filter in FetchAsync.
        _minDiscountPercent = Math.Clamp(minDiscountPercent, 1, 95);
    }

    public string Name => "Steam Specials";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var uri = new Uri(
            $"https://store.steampowered.com/api/featuredcategories?cc={Uri.EscapeDataString(_cc)}&l={Uri.EscapeDataString(_lang)}",
            UriKind.Absolute);

        var bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
        // Download and parse errors are not caught here and reach the caller; only plain values
        // are copied out of the document before it is disposed.
        using var doc = JsonDocument.Parse(bytes);
        if (!doc.RootElement.TryGetProperty("specials", out var specials))
            return Array.Empty<NewsItem>();

        if (!specials.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            return Array.Empty<NewsItem>();

        var list = new List<NewsItem>();
        foreach (var it in items.EnumerateArray())
        {
            var id = GetUInt32(it, "id");
            var name = GetString(it, "name");
            var pct = GetInt32(it, "discount_percent");
            // For example, with a minimum of 20 an item at 15% is skipped, and so is one whose
            // discount is missing, because that reads as 0.
            if (id == 0 || string.IsNullOrWhiteSpace(name) || pct < _minDiscountPercent)
                continue;

            var finalPrice = GetInt64(it, "final_price");
            var originalPrice = GetInt64(it, "original_price");
            DateTimeOffset? dealEnds = null;
            // Treated as Unix seconds; 0 or a missing value leaves the deal without an end time.
            var expUnix = GetInt64(it, "discount_expiration");
            if (expUnix > 0)
                dealEnds = DateTimeOffset.FromUnixTimeSeconds(expUnix);

            var link = new Uri($"https://store.steampowered.com/app/{id}/?cc={Uri.EscapeDataString(_cc)}&l={Uri.EscapeDataString(_lang)}",
                UriKind.Absolute);
            // A 50% deal gives "-50%", or "-50% until" followed by the UTC end time formatted
            // yyyy-MM-dd HH:mm.
            var summary = dealEnds is null
                ? $"-{pct}%"
                : $"-{pct}% until {dealEnds.Value:yyyy-MM-dd HH:mm} UTC";

            Uri? thumb = null;
            // Takes the first of the three image fields that holds a string, tried in this order.
            var thumbRaw = GetString(it, "small_capsule_image")
                           ?? GetString(it, "large_capsule_image")
                           ?? GetString(it, "header_image");
            // Only an absolute https address becomes the thumbnail; anything else leaves it null.
            if (!string.IsNullOrWhiteSpace(thumbRaw)
                && Uri.TryCreate(thumbRaw, UriKind.Absolute, out var thumbUri)
                && string.Equals(thumbUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                thumb = thumbUri;

            list.Add(new NewsItem
            {
                Kind = NewsItemKind.Deal,
                Title = name.Trim(),
                Summary = summary,
                Url = link,
                Source = "store.steampowered.com",
                PublishedAt = DateTimeOffset.MinValue,
                StoreDisplay = "Steam",
                StoreKey = "steam:specials",
                SteamAppId = id,
                SavingsPercent = pct,
                PriceRawMinor = finalPrice > 0 ? finalPrice : null,
                OriginalPriceRawMinor = originalPrice > 0 ? originalPrice : null,
                DealEndsAt = dealEnds,
                ThumbnailUrl = thumb,
            });
        }

        // Sorting happens before truncation, so with 80 matching items and a limit of 10 the ten
        // largest discounts are kept.
        return list
            .OrderByDescending(i => i.SavingsPercent ?? 0)
            .Take(_maxItems)
            .ToArray();
    }

    private static string? GetString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    private static int GetInt32(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : 0;

    private static long GetInt64(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : 0;

    /// <summary>
    /// A negative or out-of-range id fails TryGetUInt32 and reads as 0, which makes FetchAsync skip
    /// the item.
    /// </summary>
    private static uint GetUInt32(JsonElement el, string name) =>
        el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetUInt32(out var v) ? v : 0;
}
