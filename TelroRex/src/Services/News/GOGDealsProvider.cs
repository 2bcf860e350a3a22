/*
 * Downloads discounted games from GOG's public catalog, ordered by trending, and turns each usable
 * product into a deal NewsItem. FetchAsync parses the JSON once and skips products missing an id,
 * slug, title or a large enough discount. It converts prices from minor units, upgrades http cover
 * images to https, and returns the items sorted by discount, highest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Services.News;

internal sealed class GOGDealsProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly int _maxItems;
    private readonly decimal _minDiscountPercent;

    public GOGDealsProvider(NewsHttpDownloader downloader, int maxItems, decimal minDiscountPercent)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        // Clamped to 1..50, so 0 becomes 1 and 200 becomes 50; the same value sets the request
        // limit and caps the loop below.
        _maxItems = Math.Clamp(maxItems, 1, 50);
        // Clamped to 0..100, so 150 becomes 100 and keeps only full discounts.
        _minDiscountPercent = Math.Clamp(minDiscountPercent, 0m, 100m);
    }

    public string Name => "GOG";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var uri = new Uri($"https://catalog.gog.com/v1/catalog?limit={_maxItems}&order=desc:trending&productType=in:game,pack&discounted=eq:true", UriKind.Absolute);
        var bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(bytes);
        
        // A body without a products array gives an empty result instead of an exception.
        var products = doc.RootElement.GetPropertyOrNull("products");
        if (!products.HasValue || products.Value.ValueKind != JsonValueKind.Array)
            return Array.Empty<NewsItem>();

        var list = new List<NewsItem>();
        foreach (var p in products.Value.EnumerateArray())
        {
            if (list.Count >= _maxItems) break;
            cancellationToken.ThrowIfCancellationRequested();
            
            var id = p.GetPropertyStringOrNull("id");
            var slug = p.GetPropertyStringOrNull("slug");
            var title = p.GetPropertyStringOrNull("title");
            // All three are required: id builds the game keys, slug builds the store link and
            // title builds the headline.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(slug) || string.IsNullOrWhiteSpace(title)) continue;
            
            var price = p.GetPropertyOrNull("price");
            var baseValue = price?.GetPropertyDecimalOrNull("baseValue");
            var finalValue = price?.GetPropertyDecimalOrNull("finalValue");
            var discount = price?.GetPropertyDecimalOrNull("discountPercentage");

            // A product with no discountPercentage is dropped even when the threshold is 0.
            if (!discount.HasValue || discount.Value < _minDiscountPercent) continue;
            
            // Convert minor units to major
            if (baseValue.HasValue) baseValue /= 100m;
            // Example: finalValue 1999 becomes 19.99 and baseValue 3999 becomes 39.99, which the
            // summary shows as $19.99 (was $39.99).
            if (finalValue.HasValue) finalValue /= 100m;

            // Cover
            Uri? thumb = null;
            var cover = p.GetPropertyOrNull("coverHorizontal");
            var coverUrl = cover?.GetPropertyStringOrNull("high") ?? cover?.GetPropertyStringOrNull("low");
            if (!string.IsNullOrWhiteSpace(coverUrl) && Uri.TryCreate(coverUrl, UriKind.Absolute, out var coverUri))
            {
                // Port = -1 removes any explicit port so the https default applies; schemes other
                // than http and https leave the thumbnail null.
                if (string.Equals(coverUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                    thumb = new UriBuilder(coverUri) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
                else if (string.Equals(coverUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    thumb = coverUri;
            }

            var productUrl = new Uri($"https://www.gog.com/game/{slug}", UriKind.Absolute);
            
            // PublishedAt is the fetch time, not a catalog date. Math.Round uses banker's
            // rounding, so a 62.5 discount shows as −62%.
            list.Add(new NewsItem
            {
                Kind = NewsItemKind.Deal,
                Title = $"{title} — −{Math.Round(discount.Value)}%",
                Summary = (finalValue.HasValue && baseValue.HasValue) ? $"${finalValue.Value:F2} (was ${baseValue.Value:F2})" : null,
                Url = productUrl,
                Source = "gog.com",
                PublishedAt = DateTimeOffset.UtcNow,
                ThumbnailUrl = thumb,
                StoreDisplay = "GOG",
                StoreKey = "gog",
                GameKey = "gog:" + id,
                CanonicalGameId = "gog:" + id,
                DiscountPercent = discount,
                Price = finalValue,
                OriginalPrice = baseValue,
                Store = "GOG",
                Platform = "PC"
            });
        }
        // OrderByDescending is stable, so equal discounts keep catalog order; every item here has
        // DiscountPercent set, so the 0 fallback is not reached.
        return list.OrderByDescending(i => i.DiscountPercent ?? 0).ToArray();
    }
}
