using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Services.News;

/// <summary>
/// Steam news for the configured apps (<c>ISteamNews/GetNewsForApp/v2</c>), classified by their
/// headline like RSS items.
/// </summary>
internal sealed class SteamNewsProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly IReadOnlyList<int> _appIds;
    private readonly int _maxItemsPerApp;
    private readonly int _maxLength;
    private readonly int _maxSummaryChars;

    public SteamNewsProvider(NewsHttpDownloader downloader, IReadOnlyList<int> appIds, int maxItemsPerApp, int maxLength, int maxSummaryChars)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _appIds = appIds ?? Array.Empty<int>();
        // The same cap goes to the API count and to Take below, so a longer response is still cut
        // to it.
        _maxItemsPerApp = Math.Clamp(maxItemsPerApp, 1, 20);
        _maxLength = Math.Max(0, maxLength);
        // Not clamped; the value is passed unchanged to NormalizeSummary.
        _maxSummaryChars = maxSummaryChars;
    }

    public string Name => "SteamNews";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        var items = new List<NewsItem>();
        // Non-positive ids are skipped, so the uint cast for SteamAppId never wraps.
        foreach (var appId in _appIds.Where(id => id > 0))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var uri = new Uri(
                $"https://api.steampowered.com/ISteamNews/GetNewsForApp/v2/?appid={appId}&count={_maxItemsPerApp}&maxlength={_maxLength}&format=json",
                UriKind.Absolute);
            byte[] bytes;
            try
            {
                bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // One app's failure leaves the others' news, as with RSS feeds.
                continue;
            }

            // A malformed body is not caught and ends the whole fetch.
            using var doc = JsonDocument.Parse(bytes);
            if (doc.RootElement.GetPropertyOrNull("appnews")?.GetPropertyOrNull("newsitems") is not { ValueKind: JsonValueKind.Array } news)
                continue;

            foreach (var el in news.EnumerateArray().Take(_maxItemsPerApp))
            {
                var title = NewsTextSanitizer.NormalizeTitle(el.GetPropertyStringOrNull("title"));
                var url = el.GetPropertyStringOrNull("url");
                if (title is null || !Uri.TryCreate(url, UriKind.Absolute, out var link)
                    || !string.Equals(link.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    continue;

                var summary = NewsTextSanitizer.NormalizeSummary(el.GetPropertyStringOrNull("contents"), _maxSummaryChars);
                // A missing or non-positive date gives MinValue, which sorts last.
                var date = el.GetPropertyInt64OrNull("date");
                items.Add(new NewsItem
                {
                    Kind = NewsClassifier.ClassifyFromText(title, summary),
                    Title = title,
                    Summary = summary,
                    Url = link,
                    Source = "store.steampowered.com",
                    PublishedAt = date > 0 ? DateTimeOffset.FromUnixTimeSeconds(date.Value) : DateTimeOffset.MinValue,
                    StoreDisplay = "Steam",
                    StoreKey = "steam:news",
                    SteamAppId = (uint)appId,
                });
            }
        }

        // News from all apps is merged into one list, newest first.
        return items.OrderByDescending(i => i.PublishedAt).ToArray();
    }
}
