/*
 * Fetches upcoming game releases from IGDB and maps them into release news items. FetchAsync first
 * gets a bearer token from the auth service, then posts a text query for games releasing between
 * now and the configured number of months ahead. Each game object in the response becomes a
 * NewsItem with its cover, platforms and release date. Without a token no request is made.
 * JsonExtensions adds the nullable Int64 reader used for the release timestamp.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Services.News;

/// <summary>
/// IGDB (Internet Game Database) release provider.
/// API: https://api.igdb.com/v4/games (Post Request)
/// Documentation: https://api-docs.igdb.com/
/// </summary>
internal sealed class IGDBReleaseProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly IGDBAuthService _auth;
    private readonly string _clientId;
    /// <summary>
    /// Length of the release window in calendar months, added to the current UTC time to form the
    /// exclusive upper bound of the query.
    /// </summary>
    private readonly int _monthsAhead;
    /// <summary>
    /// Sent as the query's limit clause, so it caps how many games come back.
    /// </summary>
    private readonly int _maxItems;

    public IGDBReleaseProvider(NewsHttpDownloader downloader, IGDBAuthService auth, string clientId, int monthsAhead, int maxItems)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _clientId = clientId;
        _monthsAhead = monthsAhead;
        _maxItems = maxItems;
    }

    public string Name => "IGDB";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var token = await _auth.GetTokenAsync(cancellationToken).ConfigureAwait(false);
        // A null or empty token yields an empty list instead of an unauthenticated request.
        if (string.IsNullOrEmpty(token))
            return Array.Empty<NewsItem>();

        var now = DateTimeOffset.UtcNow;
        var startEpoch = now.ToUnixTimeSeconds();
        // AddMonths clamps to the end of the month, so a 1-month window starting Jan 31 ends on
        // Feb 28 or 29. Both bounds are Unix seconds to match first_release_date.
        var endEpoch = now.AddMonths(_monthsAhead).ToUnixTimeSeconds();

        // Query parameters for IGDB v4 (Apicalypse)
        // fields: name, summary, first_release_date, cover.url, platforms.name
        // filter: date range, category (Main Game(0), Remake(8), Remaster(9))
        var query = $"fields name, cover.url, first_release_date, platforms.name, slug, summary; " +
                    $"where first_release_date >= {startEpoch} & first_release_date < {endEpoch} & category = (0,8,9); " +
                    $"sort first_release_date asc; limit {_maxItems};";

        var uri = new Uri("https://api.igdb.com/v4/games", UriKind.Absolute);
        var headers = new Dictionary<string, string>
        {
            { "Client-ID", _clientId },
            { "Authorization", $"Bearer {token}" }
        };

        // The query is sent as a plain-text body, with the client id and bearer token as headers.
        var bytes = await _downloader.PostBytesAsync(uri, query, "text/plain", headers, cancellationToken).ConfigureAwait(false);

        using var doc = JsonDocument.Parse(bytes);
        // A root that is not an array, such as an error object, produces an empty result.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return Array.Empty<NewsItem>();

        var list = new List<NewsItem>();
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // Entries without an id are skipped. GetInt64 throws if the id is not an integer that
            // fits in a long.
            if (!el.TryGetProperty("id", out var idProp))
                continue;

            var igdbId = idProp.GetInt64();
            var title = el.GetPropertyStringOrNull("name");
            var summary = el.GetPropertyStringOrNull("summary");
            var slug = el.GetPropertyStringOrNull("slug");
            var releaseEpoch = el.GetPropertyInt64OrNull("first_release_date");

            // A name is required. Entries with a missing or blank name are dropped.
            if (string.IsNullOrWhiteSpace(title))
                continue;

            // cover.url
            var coverUrl = el.GetPropertyOrNull("cover")?.GetPropertyStringOrNull("url");
            Uri? thumbUri = null;
            if (!string.IsNullOrWhiteSpace(coverUrl))
            {
                // A protocol-relative URL starting with "//" gets "https:" prepended, so the
                // absolute-URI parse below can succeed.
                if (coverUrl.StartsWith("//")) coverUrl = "https:" + coverUrl;
                // IGDB provides default thumbnails (e.g. t_thumb). We can request bigger.
                coverUrl = coverUrl.Replace("t_thumb", "t_cover_big");
                // If parsing fails, thumbUri stays null and the item has no thumbnail.
                Uri.TryCreate(coverUrl, UriKind.Absolute, out thumbUri);
            }

            // platforms[].name
            var platformsArr = el.GetPropertyOrNull("platforms");
            var platforms = new List<string>();
            if (platformsArr?.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in platformsArr.Value.EnumerateArray())
                {
                    var pName = p.GetPropertyStringOrNull("name");
                    if (!string.IsNullOrWhiteSpace(pName))
                        platforms.Add(pName);
                }
            }

            // Without first_release_date, the release date, EventAt and IsUpcoming all reflect an
            // unknown date.
            DateTimeOffset? releaseDate = releaseEpoch.HasValue
                ? DateTimeOffset.FromUnixTimeSeconds(releaseEpoch.Value)
                : null;

            // Url falls back to the numeric id when slug is missing. PublishedAt is the fetch
            // time, not the release. A null releaseDate makes the lifted comparison for IsUpcoming
            // false. Platform is an empty string when no platform names were found.
            list.Add(new NewsItem
            {
                Kind = NewsItemKind.Release,
                Title = title,
                Summary = summary,
                Url = new Uri($"https://www.igdb.com/games/{slug ?? igdbId.ToString()}", UriKind.Absolute),
                Source = "igdb.com",
                PublishedAt = DateTimeOffset.UtcNow,
                ReleaseDateUtc = releaseDate,
                EventAt = releaseDate,
                IsUpcoming = releaseDate > DateTimeOffset.UtcNow,
                ThumbnailUrl = thumbUri,
                StoreDisplay = "IGDB",
                StoreKey = "igdb",
                GameKey = $"igdb:{igdbId}",
                CanonicalGameId = $"igdb:{igdbId}",
                Platform = string.Join(", ", platforms),
                SourceQualityScore = 90
            });
        }

        return list;
    }
}

internal static class JsonExtensions
{
    public static long? GetPropertyInt64OrNull(this JsonElement el, string name)
    {
        // Returns null when the property is absent or not a JSON number, and also when the number
        // has a fraction or is outside the long range, because TryGetInt64 fails there.
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number) return null;
        return p.TryGetInt64(out var v) ? v : null;
    }
}
