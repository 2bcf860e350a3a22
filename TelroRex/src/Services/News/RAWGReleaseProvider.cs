/*
 * Queries the RAWG games API for titles released between now and a clamped number of months ahead,
 * parses the JSON reply, and turns each result that has a name and slug into a Release news item.
 * Games dated more than seven days ago are dropped. Thumbnails are kept only when they are
 * absolute https URLs. The result is capped at the clamped item count and sorted by release date,
 * with undated games last. The "rawg:" plus slug key on each item is what ReleaseDelayDetector
 * matches against its snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Services.News;

internal sealed class RAWGReleaseProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly string _apiKey;
    private readonly int _monthsAhead;
    private readonly int _maxItems;

    public RAWGReleaseProvider(NewsHttpDownloader downloader, string apiKey, int monthsAhead, int maxItems)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? throw new ArgumentException("RAWG API key is required", nameof(apiKey)) : apiKey;
        // Out-of-range settings are pulled into range rather than rejected: monthsAhead 0 becomes
        // 1 and 24 becomes 12, and maxItems 500 becomes 100.
        _monthsAhead = Math.Clamp(monthsAhead, 1, 12);
        _maxItems = Math.Clamp(maxItems, 1, 100);
    }

    public string Name => "RAWG";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        // Any failure (network, bad JSON, malformed slug URI) but a cancellation by the caller
        // yields an empty list rather than an exception, so callers cannot tell an error from an
        // empty result.
        try
        {
            var now = DateTimeOffset.UtcNow;
            // AddMonths keeps the day of month where it can and otherwise clamps it, so a window
            // starting on the 31st with one month ahead ends on the last day of the shorter next
            // month.
            var endDate = now.AddMonths(_monthsAhead);
            // The fixed format and invariant culture keep the query's dates as yyyy-MM-dd whatever
            // the machine's culture is.
            var minDate = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var maxDate = endDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            // The key is escaped because it is placed in the query string, and page_size asks the
            // server for no more than the clamped item count.
            var url = $"https://api.rawg.io/api/games?key={Uri.EscapeDataString(_apiKey)}&dates={minDate},{maxDate}&platforms=4&ordering=-added&page_size={_maxItems}";

            var bytes = await _downloader.DownloadBytesAsync(new Uri(url, UriKind.Absolute), cancellationToken).ConfigureAwait(false);
            using var json = JsonDocument.Parse(bytes);

            // A reply whose root has no array named "results" yields an empty list rather than an
            // error.
            if (!(json.RootElement.GetPropertyOrNull("results") is { ValueKind: JsonValueKind.Array } resultsArray))
            {
                return Array.Empty<NewsItem>();
            }

            var items = new List<NewsItem>();
            foreach (var game in resultsArray.EnumerateArray())
            {
                // Caps the list even if the server returns more entries than page_size asked for.
                if (items.Count >= _maxItems) break;

                // A cancellation thrown here is not caught below, because the catch filter only
                // applies while no cancellation is requested.
                cancellationToken.ThrowIfCancellationRequested();

                var name = game.GetPropertyStringOrNull("name");
                var slug = game.GetPropertyStringOrNull("slug");
                var releaseDate = game.GetPropertyStringOrNull("released");
                var backgroundImage = game.GetPropertyStringOrNull("background_image");

                // Both values are required because the slug builds the item URL and both keys, and
                // the name becomes the title.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(slug))
                    continue;

                DateTimeOffset? parsedReleaseDate = null;
                // AssumeUniversal with AdjustToUniversal plus a zero offset keeps a bare
                // "2025-03-14" at midnight UTC instead of shifting it by the local zone.
                if (!string.IsNullOrWhiteSpace(releaseDate) && DateTime.TryParse(releaseDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
                {
                    parsedReleaseDate = new DateTimeOffset(parsed, TimeSpan.Zero);
                }

                // Skip old releases
                if (parsedReleaseDate.HasValue && parsedReleaseDate.Value < now.AddDays(-7))
                    continue;

                // Only games dated within the last seven days or later, or with no date at all,
                // reach this point; one released ten days ago was skipped above.
                var itemUrl = new Uri($"https://rawg.io/games/{slug}", UriKind.Absolute);

                Uri? thumbnailUrl = null;
                // A missing, relative or non-https image leaves the thumbnail null.
                if (!string.IsNullOrWhiteSpace(backgroundImage) && Uri.TryCreate(backgroundImage, UriKind.Absolute, out var parsedBg) &&
                    string.Equals(parsedBg.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    thumbnailUrl = parsedBg;
                }

                var platforms = new List<string>();
                // Each entry's nested platform name is collected and joined, so two platforms A
                // and B give "A • B"; with none found, the text falls back to "PC".
                if (game.GetPropertyOrNull("platforms") is { ValueKind: JsonValueKind.Array } platsArray)
                {
                    foreach (var plat in platsArray.EnumerateArray())
                    {
                        if (plat.GetPropertyOrNull("platform") is { } platInfo)
                        {
                            var platName = platInfo.GetPropertyStringOrNull("name");
                            if (!string.IsNullOrWhiteSpace(platName))
                                platforms.Add(platName);
                        }
                    }
                }

                var platformText = platforms.Count > 0 ? string.Join(" • ", platforms) : "PC";

                // PublishedAt is the fetch time, not the release date. IsUpcoming is true only for
                // games dated after now, so an undated game is not upcoming.
                var item = new NewsItem
                {
                    Kind = NewsItemKind.Release,
                    Title = name,
                    Summary = null,
                    Url = itemUrl,
                    Source = "rawg.io",
                    PublishedAt = DateTimeOffset.UtcNow,
                    ReleaseDateUtc = parsedReleaseDate,
                    EventAt = parsedReleaseDate,
                    IsUpcoming = parsedReleaseDate.HasValue && parsedReleaseDate.Value > now,
                    ThumbnailUrl = thumbnailUrl,
                    StoreDisplay = "RAWG",
                    StoreKey = "rawg",
                    GameKey = "rawg:" + slug,
                    CanonicalGameId = "rawg:" + slug,
                    Platform = platformText
                };

                items.Add(item);
            }

            // Undated games sort as MaxValue and so come after every dated game, and games sharing
            // a date keep their API order.
            return items.OrderBy(i => i.EventAt ?? DateTimeOffset.MaxValue).ToArray();
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            return Array.Empty<NewsItem>();
        }
    }
}
