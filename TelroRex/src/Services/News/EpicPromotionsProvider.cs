/*
 * Turns the Epic Games Store promotions feed into deal NewsItems. FetchAsync downloads the JSON
 * for the configured locale and country and walks data.Catalog.searchStore.elements. It keeps an
 * element only if it has a title, a current or upcoming promotional offer, and a usable store page
 * slug. For each kept element it derives the discount percentage, summary text, store URL and
 * thumbnail with the private helpers. The JsonElementExtensions readers return null, so a missing
 * or mistyped field skips the element or leaves a value null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Services.News;

/// <summary>
/// Epic Games Store free &amp; promotional games.
/// API: <c>https://store-site-backend-static.ak.epicgames.com/freeGamesPromotions</c>.
/// </summary>
internal sealed class EpicPromotionsProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly string _locale;
    private readonly string _country;
    private readonly int _maxItems;

    public EpicPromotionsProvider(
        NewsHttpDownloader downloader,
        string locale,
        string country,
        int maxItems)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        // Blank locale or country falls back to en-US and US; the locale also becomes a path
        // segment of each store page URL.
        _locale = string.IsNullOrWhiteSpace(locale) ? "en-US" : locale;
        _country = string.IsNullOrWhiteSpace(country) ? "US" : country;
        // With zero or a negative value FetchAsync returns an empty list, because the loop stops
        // before the first element.
        _maxItems = maxItems;
    }

    public string Name => "Epic";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var uri = new Uri(
            $"https://store-site-backend-static.ak.epicgames.com/freeGamesPromotions?locale={Uri.EscapeDataString(_locale)}&country={Uri.EscapeDataString(_country)}&allowCountries={Uri.EscapeDataString(_country)}",
            UriKind.Absolute);

        var raw     = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(raw);
        var dataEl  = doc.RootElement.GetPropertyOrNull("data");

        var elements = dataEl?
            .GetPropertyOrNull("Catalog")?
            .GetPropertyOrNull("searchStore")?
            .GetPropertyOrNull("elements");

        // Any missing step in the data path, or an elements value that is not an array, yields an
        // empty result rather than an error.
        if (elements is null || elements.Value.ValueKind != JsonValueKind.Array)
            return Array.Empty<NewsItem>();

        var items = new List<NewsItem>();

        foreach (var el in elements.Value.EnumerateArray())
        {
            // The cap counts kept items, not scanned elements, so skipped elements do not use up
            // _maxItems.
            if (items.Count >= _maxItems)
                break;
            cancellationToken.ThrowIfCancellationRequested();

            var title = el.GetPropertyStringOrNull("title");
            if (string.IsNullOrWhiteSpace(title))
                continue;

            var promotions = el.GetPropertyOrNull("promotions");
            if (promotions is null)
                continue;

            // A live offer is preferred; an upcoming one is used only when no current offer
            // exists, so its dates may lie in the future.
            var offer = FirstOffer(promotions.Value, "promotionalOffers") ??
                        FirstOffer(promotions.Value, "upcomingPromotionalOffers");

            if (offer is null)
                continue;

            var slug     = GetEpicPageSlug(el);
            if (string.IsNullOrWhiteSpace(slug))
                continue;

            var startDate = offer.Value.GetPropertyStringOrNull("startDate");
            var endDate   = offer.Value.GetPropertyStringOrNull("endDate");
            // Missing or unparsable dates leave default values, which later become
            // DateTimeOffset.MinValue for PublishedAt and null for DealEndsAt.
            _ = DateTimeOffset.TryParse(startDate, out var startsAt);
            _ = DateTimeOffset.TryParse(endDate,   out var endsAt);

            // discount% = (original − discount) / original × 100
            var priceEl      = el.GetPropertyOrNull("price")?.GetPropertyOrNull("totalPrice");
            var discountPrice = priceEl?.GetPropertyDecimalOrNull("discountPrice");
            var original     = priceEl?.GetPropertyDecimalOrNull("originalPrice");

            decimal? pct;
            // Example: discountPrice 1499 and originalPrice 2999 give (1 − 0.49983…) × 100 ≈
            // 50.02, while discountPrice 0 with originalPrice 1999 gives exactly 100, read as
            // free. A zero discount price with no original price, or an original price of zero, is
            // also treated as 100%.
            if (discountPrice is { } d && original is { } o && o > 0)
                pct = decimal.Round((1m - d / o) * 100m, 2);
            else if (discountPrice is 0m)
                pct = 100m;
            else pct = null;

            // Summary forms: "Free (until …)" at 100%, "-50.02% (until …)" for other discounts,
            // "Promo until …" without price data, or null when the end date is missing too;
            // endDate is inserted as the raw feed string.
            var summary = pct is not null
                ? pct == 100m
                    ? $"Free (until {endDate})"
                    : $"-{pct}% (until {endDate})"
                : endDate is not null ? $"Promo until {endDate}" : null;

            var url      = new Uri($"https://store.epicgames.com/{_locale}/p/{slug}", UriKind.Absolute);
            var thumb    = PickKeyImage(el);

            // The title shows the percentage rounded to a whole number, with Math.Round taking
            // halves to even, so 50.02 shows as 50 and 12.5 as 12; SavingsPercent keeps the
            // two-decimal value.
            items.Add(new NewsItem
            {
                Kind                = NewsItemKind.Deal,
                Title               = pct is not null ? $"{title} — -{Math.Round(pct.Value)}%" : title,
                Summary             = summary,
                Url                 = url,
                Source              = "epicgames.com",
                PublishedAt         = startsAt == default ? DateTimeOffset.MinValue : startsAt,
                ThumbnailUrl        = thumb,
                StoreDisplay        = "Epic",
                StoreKey            = "epic",
                GameKey             = !string.IsNullOrWhiteSpace(slug) ? $"epic:{slug}" : $"epic:{title.ToLowerInvariant().Replace(" ", "-")}",
                CanonicalGameId     = !string.IsNullOrWhiteSpace(slug) ? $"epic:{slug}" : null,
                SavingsPercent      = pct,
                Price               = discountPrice,
                OriginalPrice       = original,
                DealEndsAt          = endsAt != default ? endsAt : null,
                Store               = "Epic",
            });
        }

        // Newest offer start comes first; items without a parsable start date sit at MinValue and
        // end up last. Take repeats the cap already applied in the loop.
        return items
            .OrderByDescending(i => i.PublishedAt)
            .Take(_maxItems)
            .ToArray();
    }

    /// <summary>
    /// Slug sources are tried in order: a catalogNs mapping whose pageType contains "product", then
    /// the first non-blank offerMappings pageSlug, then productSlug, then urlSlug. A null result
    /// makes FetchAsync skip the element.
    /// </summary>
    private static string? GetEpicPageSlug(JsonElement el)
    {
        // Epic's canonical deal URL lives in catalogNs.mappings with pageType "productHome".
        // This avoids treating a raw catalog UUID as the store page slug.
        if (el.GetPropertyOrNull("catalogNs") is { } catalogNs &&
            catalogNs.TryGetProperty("mappings", out var mappingsEl) &&
            mappingsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var mapping in mappingsEl.EnumerateArray())
            {
                var pageType = mapping.GetPropertyStringOrNull("pageType");
                var pageSlug = mapping.GetPropertyStringOrNull("pageSlug");
                if (string.IsNullOrWhiteSpace(pageSlug))
                    continue;

                if (string.Equals(pageType, "productHome", StringComparison.OrdinalIgnoreCase) ||
                    pageType?.Contains("product", StringComparison.OrdinalIgnoreCase) == true)
                    return pageSlug;
            }
        }

        if (el.TryGetProperty("offerMappings", out var offerMappingsEl) &&
            offerMappingsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in offerMappingsEl.EnumerateArray())
            {
                var maybe = m.GetPropertyStringOrNull("pageSlug");
                if (!string.IsNullOrWhiteSpace(maybe))
                    return maybe;
            }
        }

        var productSlug = el.GetPropertyStringOrNull("productSlug");
        // A productSlug such as "name/home" becomes "name--home", so it stays a single path
        // segment.
        if (!string.IsNullOrWhiteSpace(productSlug))
            return productSlug.Replace("/", "--", StringComparison.Ordinal);

        var urlSlug = el.GetPropertyStringOrNull("urlSlug");
        if (!string.IsNullOrWhiteSpace(urlSlug))
        {
            // A urlSlug of 32 hex digits is taken as a catalog ID rather than a page slug and
            // rejected.
            if (LooksLikeUuid(urlSlug))
                return null;
            return urlSlug;
        }

        return null;
    }

    private static bool LooksLikeUuid(string s)
    {
        // Only the undashed 32-character form counts; a 36-character dashed UUID returns false.
        if (s.Length != 32)
            return false;
        foreach (var c in s)
        {
            if (!char.IsAsciiHexDigit(c))
                return false;
        }

        return true;
    }

    private static Uri? PickKeyImage(JsonElement el)
    {
        if (el.GetPropertyOrNull("keyImages") is not { ValueKind: JsonValueKind.Array } images)
            return null;

        // Types are tried in this order and matched by case-insensitive substring, and only
        // absolute HTTPS URLs are accepted. The first image matching the most preferred type wins.
        string[] preferred = ["OfferImageWide", "DieselStoreFrontWide", "Thumbnail", "DieselStoreFrontTall", "OfferImageTall"];

        foreach (var want in preferred)
        {
            foreach (var img in images.EnumerateArray())
            {
                var kind = img.GetPropertyStringOrNull("type");
                var url  = img.GetPropertyStringOrNull("url");

                if (!string.IsNullOrWhiteSpace(kind))
                {
                    if (kind.Contains(want, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(url) &&
                        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
                        string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                        return u;
                }
            }
        }

        // Used when no preferred type matches: the first absolute HTTPS URL of any type.
        foreach (var img in images.EnumerateArray())
        {
            var raw = img.GetPropertyStringOrNull("url");
            if (Uri.TryCreate(raw, UriKind.Absolute, out var u) &&
                string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return u;
        }

        return null;
    }

    private static JsonElement? FirstOffer(JsonElement promotions, string offersProperty)
    {
        if (promotions.GetPropertyOrNull(offersProperty) is not { ValueKind: JsonValueKind.Array } outer)
            return null;

        // Both offer properties hold blocks that each contain their own promotionalOffers array;
        // the first offer of the first non-empty block is returned.
        foreach (var block in outer.EnumerateArray())
        {
            if (block.GetPropertyOrNull("promotionalOffers") is { ValueKind: JsonValueKind.Array } promos)
                foreach (var p in promos.EnumerateArray())
                    return p;
        }

        return null;
    }
}

internal static class JsonElementExtensions
{
    /// <summary>
    /// These readers return null for a non-object element, for an absent property, or, in the
    /// string and decimal forms, for a value of another JSON kind; chained lookups therefore never
    /// throw.
    /// </summary>
    public static JsonElement? GetPropertyOrNull(this JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) ? v : null;

    public static string? GetPropertyStringOrNull(this JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    public static decimal? GetPropertyDecimalOrNull(this JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        if (!el.TryGetProperty(name, out var v)) return null;
        // A number too large or too precise for decimal also yields null rather than an exception.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d))
            return d;
        return null;
    }
}
