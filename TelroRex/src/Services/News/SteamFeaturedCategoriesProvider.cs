/*
 * Builds deal and release cards from one request to Steam's featuredcategories endpoint by reading
 * three arrays: specials, coming_soon and new_releases. Specials are kept only at or above the
 * minimum discount, then sorted by discount from highest to lowest and capped. Each of the two
 * release lists is capped separately and keeps its document order. The result lists deals first,
 * then coming-soon items, then new releases. Unlike SteamAppDetailsProvider, failures in
 * downloading or parsing are not caught and propagate to the caller.
 */
using System.Text.Json;

namespace TelroRex.Services.News;

/// <summary>
/// Steam <c>/api/featuredcategories</c>: real <b>specials</b> (Steam's deal/sale list), coming soon, new releases.
/// Complements <see cref="SteamAppDetailsProvider"/> for explicit per-title cards.
/// </summary>
internal sealed class SteamFeaturedCategoriesProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly string _cc;
    private readonly string _lang;
    private readonly int _maxItemsPerCategory;
    private readonly int _minDiscountPercent;

    public SteamFeaturedCategoriesProvider(
        NewsHttpDownloader downloader,
        string countryCode,
        string language,
        int maxItemsPerCategory,
        int minDiscountPercent)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _cc = string.IsNullOrWhiteSpace(countryCode) ? "US" : countryCode.Trim();
        _lang = string.IsNullOrWhiteSpace(language) ? "english" : language.Trim();
        // Example: 0 becomes 1 and 100 becomes 40. The same cap applies to each of the three
        // lists.
        _maxItemsPerCategory = Math.Clamp(maxItemsPerCategory, 1, 40);
        // The lower bound of 1 means specials with a missing or 0 discount can never pass the
        // filter.
        _minDiscountPercent = Math.Clamp(minDiscountPercent, 1, 95);
    }

    public string Name => "Steam Specials";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var uri = new Uri(
            $"https://store.steampowered.com/api/featuredcategories/?cc={Uri.EscapeDataString(_cc)}&l={Uri.EscapeDataString(_lang)}",
            UriKind.Absolute);

        // No try/catch here, so a failed download or malformed JSON fails the whole fetch.
        var bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(bytes);
        var root = doc.RootElement;

        var items = new List<NewsItem>();

        if (root.TryGetProperty("specials", out var specials) && specials.TryGetProperty("items", out var specialsItems)
            && specialsItems.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in specialsItems.EnumerateArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var parsed = ParseSpecialsItem(it);
                if (parsed == null)
                {
                    continue;
                }
                // A missing discount counts as 0. The cap is not applied here but after sorting,
                // so the highest discounts survive regardless of their array position.
                if ((parsed.DiscountPercent ?? 0) >= _minDiscountPercent)
                {
                    items.Add(parsed);
                }
            }
        }

        if (root.TryGetProperty("coming_soon", out var soon) && soon.TryGetProperty("items", out var soonItems)
            && soonItems.ValueKind == JsonValueKind.Array)
        {
            var added = 0;
            foreach (var it in soonItems.EnumerateArray())
            {
                // Only successfully parsed entries count toward the cap; skipped entries do not
                // use up slots.
                if (added >= _maxItemsPerCategory)
                {
                    break;
                }
                cancellationToken.ThrowIfCancellationRequested();
                var parsed = ParseReleaseItem(it, isUpcoming: true);
                if (parsed != null)
                {
                    items.Add(parsed);
                    added++;
                }
            }
        }

        if (root.TryGetProperty("new_releases", out var newRel) && newRel.TryGetProperty("items", out var newItems)
            && newItems.ValueKind == JsonValueKind.Array)
        {
            var added = 0;
            foreach (var it in newItems.EnumerateArray())
            {
                if (added >= _maxItemsPerCategory)
                {
                    break;
                }
                cancellationToken.ThrowIfCancellationRequested();
                var parsed = ParseReleaseItem(it, isUpcoming: false);
                if (parsed != null)
                {
                    items.Add(parsed);
                    added++;
                }
            }
        }

        // Example with minimum 20 and cap 2: discounts 50, 10, 75, 30 filter to 50, 75, 30, sort
        // to 75, 50, 30, and keep 75 and 50. OrderByDescending is stable, so equal discounts keep
        // their array order.
        var deals = items.Where(i => i.Kind == NewsItemKind.Deal)
            .OrderByDescending(i => i.DiscountPercent ?? 0)
            .Take(_maxItemsPerCategory)
            .ToList();
        var other = items.Where(i => i.Kind != NewsItemKind.Deal).ToList();
        return deals.Concat(other).ToArray();
    }

    private NewsItem? ParseSpecialsItem(JsonElement it)
    {
        // A missing, negative or non-integer id reads as 0 and the entry is skipped.
        var id = GetUInt32(it, "id");
        var name = GetString(it, "name");
        if (id == 0 || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var discount = GetInt32(it, "discount_percent");
        var finalCents = GetInt64(it, "final_price");
        var originalCents = GetInt64(it, "original_price");
        var expiration = GetInt64(it, "discount_expiration");
        // discount_expiration is read as Unix seconds; 0, negative or missing means no end time.
        DateTimeOffset? ends = expiration <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(expiration);
        var url = new Uri($"https://store.steampowered.com/app/{id}/?cc={Uri.EscapeDataString(_cc)}&l={Uri.EscapeDataString(_lang)}", UriKind.Absolute);
        // ends comes from FromUnixTimeSeconds with a zero offset, so the formatted time is already
        // UTC, matching the label.
        var summary = ends.HasValue
            ? $"-{discount}% until {ends.Value:yyyy-MM-dd HH:mm} UTC"
            : $"-{discount}%";
        var thumb = ParseThumbnail(it);
        // Cents become major units (1999 gives 19.99); a zero or negative price gives null here,
        // rather than the 0 that SteamAppDetailsProvider stores for free deals.
        var display = finalCents > 0 ? (decimal?)finalCents / 100m : null;
        var orig = originalCents > 0 ? (decimal?)originalCents / 100m : null;
        var deal = new NewsItem {
                Kind = NewsItemKind.Deal,
                Title = name.Trim(),
                Summary = summary,
                Url = url,
                Source = "store.steampowered.com",
                PublishedAt = DateTimeOffset.MinValue,
                StoreDisplay = "Steam",
                StoreKey = "steam",
                GameKey = $"steam:{id}",
                SteamAppId = id,
                DiscountPercent = discount,
                SavingsPercent = discount,
                DealEndsAt = ends,
                DealEndsAtUtc = ends
            };
        deal.PriceRawMinor = finalCents <= 0 ? null : finalCents;
        deal.OriginalPriceRawMinor = originalCents <= 0 ? null : originalCents;
        deal.Price = display;
        deal.OriginalPrice = orig;
        deal.ThumbnailUrl = thumb;
        return deal;
    }

    /// <summary>
    /// The caller decides isUpcoming from the source list. No release date is read, so
    /// ReleaseDateUtc stays null.
    /// </summary>
    private NewsItem? ParseReleaseItem(JsonElement it, bool isUpcoming)
    {
        var id = GetUInt32(it, "id");
        var name = GetString(it, "name");
        if (id == 0 || string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var url = new Uri($"https://store.steampowered.com/app/{id}/?cc={Uri.EscapeDataString(_cc)}&l={Uri.EscapeDataString(_lang)}", UriKind.Absolute);
        var thumb = ParseThumbnail(it);
        return new NewsItem {
            Kind = NewsItemKind.Release,
            Title = name.Trim(),
            Summary = isUpcoming ? "Coming soon" : "New release",
            Url = url,
            Source = "store.steampowered.com",
            PublishedAt = DateTimeOffset.MinValue,
            StoreDisplay = "Steam",
            StoreKey = "steam",
            GameKey = $"steam:{id}",
            IsUpcoming = isUpcoming,
            SteamAppId = id,
            ReleaseDateUtc = null,
            ThumbnailUrl = thumb
        };
    }

    /// <summary>
    /// The ?? chain picks the first capsule or header field that is present as a string. If that
    /// value is blank, not absolute or not https, null is returned without trying the later fields.
    /// </summary>
    private static Uri? ParseThumbnail(JsonElement it)
    {
        var raw = GetString(it, "small_capsule_image")
                  ?? GetString(it, "large_capsule_image")
                  ?? GetString(it, "header_image");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var u))
        {
            return null;
        }
        if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return u;
    }

    private static string? GetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return p.GetString();
    }

    /// <summary>
    /// Missing, non-numeric, fractional or out-of-range values read as 0.
    /// </summary>
    private static int GetInt32(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number || !p.TryGetInt32(out var v))
        {
            return 0;
        }

        return v;
    }

    private static long GetInt64(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number || !p.TryGetInt64(out var v))
        {
            return 0;
        }

        return v;
    }

    /// <summary>
    /// Negative or too-large ids also read as 0, which callers treat as absent.
    /// </summary>
    private static uint GetUInt32(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number || !p.TryGetUInt32(out var v))
        {
            return 0;
        }

        return v;
    }
}
