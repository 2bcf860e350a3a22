/*
 * Fetches current game deals from IsThereAnyDeal and maps each one to a Deal news item that
 * carries its price, discount and store. An API key is required, and without one nothing is
 * requested. The response is read from data.list, and entries with no title are skipped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace TelroRex.Services.News;

/// <summary>
/// Fetches recent game deals from IsThereAnyDeal API.
/// API: https://api.isthereanydeal.com/v02/deals/list/
/// Documentation: https://docs.isthereanydeal.com/
/// </summary>
internal sealed class IsThereAnyDealProvider : INewsProvider
{
    private readonly NewsHttpDownloader _downloader;
    private readonly string _apiKey;
    private readonly int _maxItems;

    public IsThereAnyDealProvider(NewsHttpDownloader downloader, string apiKey, int maxItems)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _apiKey = apiKey;
        _maxItems = maxItems;
    }

    public string Name => "IsThereAnyDeal";

    public async Task<IReadOnlyList<NewsItem>> FetchAsync(CancellationToken cancellationToken)
    {
        // A blank key returns an empty list without any network call.
        if (string.IsNullOrWhiteSpace(_apiKey))
            return Array.Empty<NewsItem>();

        // The key and item limit travel in the query string. Results are sorted by ascending price
        // for the US region.
        var uri = new Uri($"https://api.isthereanydeal.com/v02/deals/list/?key={_apiKey}&limit={_maxItems}&sort=price:asc&region=us&country=US", UriKind.Absolute);
        var bytes = await _downloader.DownloadBytesAsync(uri, cancellationToken).ConfigureAwait(false);

        using var doc = JsonDocument.Parse(bytes);
        // Missing data or list properties, or a list that is not an array, give an empty result.
        var deals = doc.RootElement.GetPropertyOrNull("data")?.GetPropertyOrNull("list");
        if (deals is null || deals.Value.ValueKind != JsonValueKind.Array)
            return Array.Empty<NewsItem>();

        var list = new List<NewsItem>();
        foreach (var el in deals.Value.EnumerateArray())
        {
            var title = el.GetPropertyStringOrNull("title");
            var id = el.GetPropertyStringOrNull("plain");
            var addedEpoch = el.GetPropertyInt64OrNull("added");
            var newPrice = el.GetPropertyDecimalOrNull("price_new");
            var oldPrice = el.GetPropertyDecimalOrNull("price_old");
            var cut = el.GetPropertyDecimalOrNull("price_cut");
            var shopObj = el.GetPropertyOrNull("shop");
            // storeName is null when the entry has no shop object, which also leaves StoreKey and
            // Store null.
            var storeName = shopObj != null ? shopObj.Value.GetPropertyStringOrNull("name") : null;
            var url = el.GetPropertyStringOrNull("url");

            if (string.IsNullOrWhiteSpace(title))
                continue;

            Uri? itemUrl = null;
            if (!string.IsNullOrWhiteSpace(url))
                Uri.TryCreate(url, UriKind.Absolute, out itemUrl);

            var publishedAt = addedEpoch.HasValue
                ? DateTimeOffset.FromUnixTimeSeconds(addedEpoch.Value)
                : DateTimeOffset.UtcNow;

            // Title example: cut 75.5 formats with F0 as "76", giving "Name — -76%". A null cut
            // leaves an empty number. Summary example: newPrice 4.99 at store "Steam" gives "$4.99
            // at Steam". StoreKey lowercases and strips spaces, so "Epic Games Store" becomes
            // "epicgamestore". Both game keys are null when plain is blank.
            list.Add(new NewsItem
            {
                Kind = NewsItemKind.Deal,
                Title = $"{title} — -{cut:F0}%",
                Summary = $"${newPrice:F2} at {storeName}",
                Url = itemUrl ?? new Uri("https://isthereanydeal.com"),
                Source = "isthereanydeal.com",
                PublishedAt = publishedAt,
                StoreDisplay = storeName,
                StoreKey = storeName?.ToLowerInvariant().Replace(" ", ""),
                GameKey = !string.IsNullOrWhiteSpace(id) ? $"itad:{id}" : null,
                CanonicalGameId = !string.IsNullOrWhiteSpace(id) ? $"itad:{id}" : null,
                DiscountPercent = cut,
                Price = newPrice,
                OriginalPrice = oldPrice,
                Store = storeName
            });
        }

        return list;
    }
}
