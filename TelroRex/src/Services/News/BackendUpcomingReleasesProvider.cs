/*
 * Fetches upcoming PC game releases from a configured https backend and turns them into release
 * news items that link to RAWG pages by slug. Up to four URL variants are tried in order (two
 * paths, each first with a date and limit query and then bare) until one returns a non-empty body.
 * Entries without a name, slug or parsable release date are skipped, the rest are capped at the
 * item limit and sorted by release date ascending. If every download fails the result is an empty
 * list with a warning, a non-array root also yields empty, and invalid JSON is logged with a
 * preview and rethrown.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TelroRex.Services.News;

/// <summary>
/// ValreDor backend JSON (/api/game-releases/upcoming): предстоящие релизы PC-игр со ссылками на RAWG.
/// Карточки идут с бейджем «Релизы» (NewsItemKind.Release).
/// </summary>
internal sealed class BackendUpcomingReleasesProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly Uri _baseUrl;
    private readonly int _monthsAhead;
    private readonly int _maxItems;
    private readonly ILogger<BackendUpcomingReleasesProvider>? _logger;

    /// <summary>
    /// Clamps monthsAhead to 1..24 and maxItems to 1..2000, so 0 becomes 1 and 5000 becomes 2000,
    /// then rejects relative or non-https base URLs; construction either throws or leaves an
    /// instance whose fields are all set.
    /// </summary>
    public BackendUpcomingReleasesProvider(
        NewsHttpDownloader downloader,
        Uri baseUrl,
        int monthsAhead,
        int maxItems,
        ILogger<BackendUpcomingReleasesProvider>? logger = null)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
        _monthsAhead = Math.Clamp(monthsAhead, 1, 24);
        _maxItems = Math.Clamp(maxItems, 1, 2000);
        _logger = logger;
        if (!_baseUrl.IsAbsoluteUri)
            throw new ArgumentException("BaseUrl must be absolute", nameof(baseUrl));
        if (!string.Equals(_baseUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("BaseUrl must be https", nameof(baseUrl));
    }

    public string Name => "BackendReleases";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // Dates are formatted as yyyy-MM-dd in the invariant culture; with 3 months ahead and
        // today 2025-01-31 the range ends 2025-04-30, as AddMonths clamps to the month's last day.
        var from = now.Date;
        var to = from.AddMonths(_monthsAhead);
        var query = string.Create(CultureInfo.InvariantCulture, $"?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&limit={_maxItems}");
        var baseStr = _baseUrl.ToString().TrimEnd('/');
        byte[]? bytes = null;
        // Try both paths: с query (фильтр по дате), затем без query (редкий API: только path).
        foreach (var path in new[] { "/api/game-releases/upcoming", "/game-releases/upcoming" })
        {
            foreach (var q in new[] { query, "" })
            {
                var uri = new Uri(baseStr + path + q, UriKind.Absolute);
                try
                {
                    bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
                    // An empty body counts as a miss and the loop moves on; each attempt
                    // overwrites bytes, so only the last result matters.
                    if (bytes is { Length: > 0 })
                    {
                        _logger?.LogDebug("Backend releases: got response from {Uri}", uri);
                        break;
                    }
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger?.LogDebug(ex, "Backend releases: failed {Uri}", uri);
                }
            }
            // Stops the outer path loop after the inner loop succeeded; the overall order is first
            // path with query, first path bare, second path with query, second path bare.
            if (bytes is { Length: > 0 })
                break;
        }

        if (bytes is null || bytes.Length == 0)
        {
            _logger?.LogWarning("Backend releases: no data (all requests failed or empty response). Check API URL and network.");
            return Array.Empty<NewsItem>();
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(bytes);
        }
        catch (JsonException ex)
        {
            // At most the first 400 bytes are decoded as UTF-8, with line breaks turned into
            // spaces so the log entry stays on one line; unlike download failures, a parse failure
            // is rethrown to the caller.
            var preview = bytes.Length > 0
                ? Encoding.UTF8.GetString(bytes.AsSpan(0, Math.Min(400, bytes.Length))).Replace("\r", " ").Replace("\n", " ")
                : "(empty)";
            _logger?.LogWarning(ex, "Backend releases: API response is not valid JSON. Preview: {Preview}", preview);
            throw;
        }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                _logger?.LogWarning("Backend releases: API response root is not an array (ValueKind={Kind})", doc.RootElement.ValueKind);
                return Array.Empty<NewsItem>();
            }

            var list = new List<NewsItem>();

            foreach (var el in doc.RootElement.EnumerateArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The cap is enforced locally as well, because the bare variants send no limit and
                // may return more entries.
                if (list.Count >= _maxItems)
                    break;

                var name = JsonElementExtensions.GetPropertyStringOrNull(el, "name");
                var slug = JsonElementExtensions.GetPropertyStringOrNull(el, "slug");
                var releasedOn = JsonElementExtensions.GetPropertyStringOrNull(el, "released_on");
                var image = JsonElementExtensions.GetPropertyStringOrNull(el, "background_image");
                // The release date is parsed in the invariant culture as UTC, converting any
                // offset first, so "2025-03-01T23:00:00-02:00" becomes the UTC date 2025-03-02.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(slug) ||
                    string.IsNullOrWhiteSpace(releasedOn) ||
                    !DateTime.TryParse(releasedOn, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var rel))
                {
                    continue;
                }

                // Only the date part is kept, so each release sits at midnight UTC of its day.
                var utc = DateTime.SpecifyKind(rel.Date, DateTimeKind.Utc);
                var releaseDate = new DateTimeOffset(utc, TimeSpan.Zero);
                var itemUrl = new Uri($"https://rawg.io/games/{Uri.EscapeDataString(slug)}", UriKind.Absolute);
                Uri? thumb = null;
                // Only an absolute https image becomes the thumbnail; anything else leaves it null
                // without dropping the item.
                if (!string.IsNullOrWhiteSpace(image) &&
                    Uri.TryCreate(image, UriKind.Absolute, out var thumbUri) &&
                    string.Equals(thumbUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    thumb = thumbUri;
                }

                // IsUpcoming compares against the time captured at the start, so a release dated
                // today (midnight UTC) is not upcoming; PublishedAt is the fetch time, not the
                // release date, and GameKey and CanonicalGameId share the "rawg:" slug key.
                list.Add(new NewsItem
                {
                    Kind = NewsItemKind.Release,
                    Title = name,
                    Summary = null,
                    Url = itemUrl,
                    Source = "ValreDor",
                    PublishedAt = DateTimeOffset.UtcNow,
                    ReleaseDateUtc = releaseDate,
                    EventAt = releaseDate,
                    IsUpcoming = releaseDate > now,
                    ThumbnailUrl = thumb,
                    StoreDisplay = "RAWG",
                    StoreKey = "rawg",
                    GameKey = "rawg:" + slug,
                    CanonicalGameId = "rawg:" + slug,
                    Platform = "PC",
                });
            }

            // Сортируем по дате события по возрастанию.
            var arr = list
                .OrderBy(i => i.EventAt ?? DateTimeOffset.MaxValue)
                .ToArray();
            _logger?.LogInformation("Backend releases: fetched {Count} items from {Base}", arr.Length, _baseUrl.Host);
            return arr;
        }
    }
}
