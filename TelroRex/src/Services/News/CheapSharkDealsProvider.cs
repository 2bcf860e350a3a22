/*
 * Fetches current deals from CheapShark's deals endpoint, with a request URL that carries the page
 * size, a deal-rating sort and an optional store filter. Each array element becomes a deal news
 * item when it has a title and deal ID, passes the optional store allow-list and has a parsable
 * savings value at or above the minimum. Store names come from the store catalog, which is fetched
 * after the deals download. Results are ordered by savings and then by last-change time, both
 * descending, and trimmed to the page size. Download and JSON errors are not caught here and
 * propagate to the caller.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TelroRex.Services.News;

/// <summary>CheapShark deals JSON API — верхнюю границу <see cref="_pageSize"/> ключами запроса выставляет вызывающий код.</summary>
internal sealed class CheapSharkDealsProvider : INewsProvider
{
    private static readonly Uri EndpointBase = new("https://www.cheapshark.com/api/1.0/deals", UriKind.Absolute);

    private readonly NewsHttpDownloader _downloader;
    private readonly CheapSharkStoreCatalog _storeCatalog;
    private readonly int _pageSize;
    private readonly decimal _minSavingsPercent;
    /// <summary>
    /// Null means no store filtering; duplicate ids collapse in the set.
    /// </summary>
    private readonly HashSet<int>? _storeIdsAllow;

    public CheapSharkDealsProvider(
        NewsHttpDownloader downloader,
        CheapSharkStoreCatalog storeCatalog,
        int pageSize,
        decimal minSavingsPercent,
        IEnumerable<int>? storeIdsAllow = null)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _storeCatalog = storeCatalog ?? throw new ArgumentNullException(nameof(storeCatalog));
        _pageSize = pageSize;
        _minSavingsPercent = minSavingsPercent;
        _storeIdsAllow = storeIdsAllow is null ? null : new HashSet<int>(storeIdsAllow);
    }

    public string Name => "CheapShark";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var uri = BuildDealsUri();
        var bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
        // The catalog maps store id to display title and is used only for the StoreDisplay label.
        var stores = await _storeCatalog.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var list = new List<NewsItem>();

        using var doc = JsonDocument.Parse(bytes);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return Array.Empty<NewsItem>();

        foreach (var el in doc.RootElement.EnumerateArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var title = el.TryGetProperty("title", out var t) ? t.GetString() : null;
            var dealId = el.TryGetProperty("dealID", out var id) ? id.GetString() : null;
            var storeStr = el.TryGetProperty("storeID", out var s) ? s.GetString() : null;
            var savingsStr = el.TryGetProperty("savings", out var sav) ? sav.GetString() : null;
            var saleStr = el.TryGetProperty("salePrice", out var salePriceEl) ? salePriceEl.GetString() : null;
            var normalStr = el.TryGetProperty("normalPrice", out var normalPriceEl)
                ? normalPriceEl.GetString()
                : null;
            var thumb = el.TryGetProperty("thumb", out var th) ? th.GetString() : null;
            var lastChangeRaw = el.TryGetProperty("lastChange", out var lcEl) ? lcEl.GetString() : null;
            var fallbackReleaseRaw = el.TryGetProperty("releaseDate", out var rdEl) ? rdEl.GetString() : null;

            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(dealId))
                continue;

            // The parse result is ignored, so a missing or non-numeric storeID leaves sid at 0.
            // Such a deal skips the allow-list check, gets no store label and uses the plain
            // "cheapshark" StoreKey.
            int.TryParse(
                storeStr,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var sid);
            if (_storeIdsAllow is not null && sid != 0 && !_storeIdsAllow.Contains(sid))
                continue;

            // Savings arrive as strings and are parsed in the invariant culture, so "45.51" means
            // 45.51 on any machine locale; a deal whose savings can't be parsed is dropped.
            if (!decimal.TryParse(savingsStr, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var savings))
                continue;

            if (savings < _minSavingsPercent)
                continue;

            // On a failed parse a price stays 0, which later maps to a null Price or OriginalPrice
            // and no Summary.
            decimal.TryParse(saleStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var salePrice);
            decimal.TryParse(normalStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var normalPrice);

            var dealUrl = new Uri($"https://www.cheapshark.com/redirect?dealID={Uri.EscapeDataString(dealId)}",
                UriKind.Absolute);

            Uri? thumbUri = null;
            if (!string.IsNullOrWhiteSpace(thumb) &&
                Uri.TryCreate(thumb, UriKind.Absolute, out var tu) &&
                string.Equals(tu.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                thumbUri = tu;

            var stLabel = sid != 0 && stores.TryGetValue(sid, out var storeTitle) ? storeTitle : null;

            // Prefers lastChange in Unix seconds, then releaseDate in Unix seconds, and otherwise
            // keeps MinValue, which sorts last among deals with equal savings.
            var published = DateTimeOffset.MinValue;
            if (long.TryParse(lastChangeRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lastChangeSeconds) &&
                lastChangeSeconds > 0)
            {
                published = DateTimeOffset.FromUnixTimeSeconds(lastChangeSeconds);
            }
            else if (long.TryParse(fallbackReleaseRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var releaseSeconds) &&
                     releaseSeconds > 0)
            {
                published = DateTimeOffset.FromUnixTimeSeconds(releaseSeconds);
            }

            // Math.Round uses banker's rounding by default, so 44.5 savings shows "-44%" and 45.51
            // shows "-46%".
            list.Add(new NewsItem
            {
                Kind = NewsItemKind.Deal,
                Title = $"{title} — -{Math.Round(savings)}%",
                Summary = salePrice > 0 && normalPrice > 0
                    ? $"{salePrice.ToString(CultureInfo.InvariantCulture)} → {normalPrice.ToString(CultureInfo.InvariantCulture)}"
                    : null,
                Url = dealUrl,
                Source = "cheapshark.com",
                PublishedAt = published,
                ThumbnailUrl = thumbUri,
                StoreDisplay = stLabel,
                StoreKey = sid != 0 ? "cheapshark:" + sid : "cheapshark",
                GameKey = "cheapshark:" + dealId,
                SavingsPercent = savings,
                CanonicalGameId = null,
                Price = salePrice > 0 ? salePrice : null,
                OriginalPrice = normalPrice > 0 ? normalPrice : null,
                Store = sid != 0 ? $"store:{sid}" : null
            });
        }

        // Filtering runs after the download, so fewer than pageSize items may remain; Take only
        // trims. Ties in savings go to the newer PublishedAt.
        return list
            .OrderByDescending(i => i.SavingsPercent ?? 0)
            .ThenByDescending(i => i.PublishedAt)
            .Take(_pageSize)
            .ToArray();
    }

    /// <summary>
    /// Store ids are sorted so the same allow-list always yields the same URL, for example
    /// "storeID=1,7,23".
    /// </summary>
    private Uri BuildDealsUri()
    {
        var query = new List<string>
        {
            "onSale=1",
            "pageSize=" + _pageSize.ToString(CultureInfo.InvariantCulture),
            "sortBy=DealRating",
            "desc=1"
        };
        // Фильтруем магазины на стороне API (&storeID=1,7,23) — дёшево и предсказуемо покрывает нужные игры
        // независимо от глобального @DealRating-топа; локальный allow-list в FetchAsync даёт вторую линию защиты.
        if (_storeIdsAllow is { Count: > 0 })
            query.Add("storeID=" + string.Join(",", _storeIdsAllow.OrderBy(static x => x)));
        // The parts are joined with '&' and assigned as the whole query, replacing any query on
        // the endpoint base.
        return new UriBuilder(EndpointBase)
        {
            Query = string.Join("&", query)
        }.Uri;
    }
}
