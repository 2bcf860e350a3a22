using System;
using System.Collections.Generic;
using System.Linq;
using TelroRex.Services.News;

namespace TelroRex.Services.News;

/// <summary>
/// Merges several listings of one game into a single item, taking each field from whichever listing
/// is best for it rather than from one listing wholesale.
/// </summary>
public static class GameDataMerger
{
    /// <summary>
    /// Basic priorities for image sources (higher is better)
    /// </summary>
    private static readonly Dictionary<string, int> ImagePriority = new(StringComparer.OrdinalIgnoreCase)
    {
        { "steam", 100 },
        { "epic", 90 },
        { "gog", 80 },
        { "igdb", 75 },
        { "rawg", 70 },
        { "stopgame", 60 },
        { "cheapshark", 50 },
        { "rss", 10 }
    };

    /// <summary>
    /// Basic priorities for date sources (higher is better)
    /// </summary>
    private static readonly Dictionary<string, int> DatePriority = new(StringComparer.OrdinalIgnoreCase)
    {
        { "igdb", 100 },      // formal release dates
        { "steam", 90 },      // store dates
        { "stopgame", 85 },   // news dates
        { "epic", 80 },
        { "rawg", 70 },
        { "gog", 60 },
        { "rss", 10 }
    };

    /// <summary>
    /// Combines multiple copies of the same game into one Master Item
    /// </summary>
    public static NewsItem Merge(IEnumerable<NewsItem> items)
    {
        var list = items.ToList();
        // An empty input throws rather than returning null, so callers must group before calling.
        if (list.Count == 0) throw new ArgumentException("Cannot merge empty list");
        // A single item comes back as the same instance, not a copy, so callers get the input
        // itself.
        if (list.Count == 1) return list[0];

        // 1. Choose the BEST source for text (Title, Summary, Url)
        // Priority: Steam > Epic > GOG > Others
        var primary = SelectPrimaryItem(list);

        // 2. Create result based on primary, but overriden with best data
        var result = primary with 
        {
            // Image
            ThumbnailUrl = SelectBestImage(list),

            // Dates
            ReleaseDateUtc = SelectBestReleaseDate(list),
            EventAt = SelectBestEventDate(list), // Critically important for Deals (expiration date)
            EventDateText = SelectBestEventDateText(list),

            // Discounts & Prices
            // Usually, we want the MAXIMUM discount from the available sources
            DiscountPercent = list.Max(x => x.DiscountPercent),
            
            // Original price: the highest one among the available sources
            OriginalPrice = list.Select(x => x.OriginalPrice).Where(x => x.HasValue).Max(),
            // Price: the lowest one among the available sources
            Price = list.Where(x => x.Price.HasValue)
                        .OrderBy(x => x.Price)
                        .Select(x => x.Price)
                        .FirstOrDefault(),
            
            // Очистим платформу, чтобы не было дублей в тексте
            Platform = MergePlatforms(list),
        };

        // Fields not overridden above (Title, Summary, Url, keys) come from the primary item only.
        return result;
    }
    
    /// <summary>
    /// Ties keep input order because OrderByDescending is a stable sort, so the first listing from
    /// the top store wins.
    /// </summary>
    private static NewsItem SelectPrimaryItem(List<NewsItem> list)
    {
        // Priority: Steam (most detailed) -> Epic -> GOG
        return list.OrderByDescending(x => GetStorePriority(x.StoreKey)).First();
    }

    /// <summary>
    /// Matching is by substring and case sensitive, so "Steam" scores 50 while "steam_sale" scores
    /// 100.
    /// </summary>
    private static int GetStorePriority(string? storeKey)
    {
        if (string.IsNullOrEmpty(storeKey)) return 0;
        if (storeKey.Contains("steam")) return 100;
        if (storeKey.Contains("epic")) return 90;
        if (storeKey.Contains("gog")) return 80;
        return 50; // другие маленькие сторы
    }

    /// <summary>
    /// Score uses StoreKey, falling back to Source only when StoreKey is null. An empty StoreKey
    /// scores 0 and does not fall back.
    /// </summary>
    private static Uri? SelectBestImage(List<NewsItem> list)
    {
        return list.Where(x => x.ThumbnailUrl != null)
                   .OrderByDescending(x => GetScore(ImagePriority, x.StoreKey ?? x.Source))
                   .Select(x => x.ThumbnailUrl)
                   .FirstOrDefault();
    }

    /// <summary>
    /// Only items that have a release date compete, so a low-priority source still wins when it is
    /// the only one with a date.
    /// </summary>
    private static DateTimeOffset? SelectBestReleaseDate(List<NewsItem> list)
    {
        // Берем из максимального приоритета источника
        return list.Where(x => x.ReleaseDateUtc.HasValue)
                   .OrderByDescending(x => GetScore(DatePriority, x.StoreKey ?? x.Source))
                   .FirstOrDefault()?.ReleaseDateUtc;
    }

    /// <summary>
    /// Same ranking as release date, applied to the event date, which for deals is the expiry.
    /// </summary>
    private static DateTimeOffset? SelectBestEventDate(List<NewsItem> list)
    {
        return list.Where(x => x.EventAt.HasValue)
                   .OrderByDescending(x => GetScore(DatePriority, x.StoreKey ?? x.Source))
                   .FirstOrDefault()?.EventAt;
    }

    /// <summary>
    /// Picked separately from EventAt, so the text and the timestamp may come from different
    /// listings.
    /// </summary>
    private static string? SelectBestEventDateText(List<NewsItem> list)
    {
        return list.Where(x => !string.IsNullOrWhiteSpace(x.EventDateText))
                   .OrderByDescending(x => GetScore(DatePriority, x.StoreKey ?? x.Source))
                   .FirstOrDefault()?.EventDateText;
    }

    /// <summary>
    /// Returns the first dictionary key contained in the key, in enumeration order. "epic_steam"
    /// could match either entry, so overlapping keys make the result depend on that order.
    /// </summary>
    private static int GetScore(Dictionary<string, int> priorities, string? key)
    {
        if (string.IsNullOrEmpty(key)) return 0;
        // Ищем точное совпадение или вхождение подстроки (напр. "steam_spotlight" содержит "steam")
        foreach(var kvp in priorities)
        {
            // Containment, not equality: "steam_spotlight" matches "steam" and scores 100.
            if (key.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase)) return kvp.Value;
        }
        return 0;
    }

    private static string? MergePlatforms(List<NewsItem> list)
    {
        // Case-insensitive set, so "pc" and "PC" collapse to whichever was added first.
        var platforms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in list)
        {
            if (!string.IsNullOrWhiteSpace(item.Platform))
            {
                // "PC, PS5" -> {"PC", "PS5"}
                var parts = item.Platform.Split(new[] { ',', '•' }, StringSplitOptions.RemoveEmptyEntries);
                // Splits on commas and on RAWG's " • " only, so "Xbox Series X" stays one name.
                foreach (var p in parts) platforms.Add(p.Trim().TrimEnd(','));
            }
            else
            {
                // Если платформа не указана, выводим по ключу стора
                if (!string.IsNullOrEmpty(item.StoreKey))
                {
                    // Listings without a platform from these stores are assumed to be PC only.
                    if (item.StoreKey.Contains("steam")) platforms.Add("PC");
                    if (item.StoreKey.Contains("epic")) platforms.Add("PC");
                    if (item.StoreKey.Contains("gog")) platforms.Add("PC");
                }
            }
        }
        // Sorted for stable output. No platforms gives null rather than an empty string.
        return platforms.Count > 0 ? string.Join(", ", platforms.OrderBy(x => x)) : null;
    }
}
