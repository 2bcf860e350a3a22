/*
 * Builds deduplication keys for news items, scores how complete an item's data is, and merges two
 * copies of the same game. BuildCanonicalGameId prefers a positive SteamAppId and otherwise
 * lowercases GameKey, returning null when neither exists. ChooseBetterWithScoring ranks both items
 * by CalculateSourceQualityScore, or by a positive stored SourceQualityScore. It keeps the
 * higher-ranked item as the base and fills that item's empty fields from the other. It also takes
 * the earlier deal end and unions the two platform lists.
 */
using System;
using System.Linq;
using TelroRex.Services.News;

namespace TelroRex.Services.News;

internal static class GameDeduplicationHelper
{
    /// <summary>
    /// Строит каноническое имя игры для дедупликации
    /// </summary>
    public static string? BuildCanonicalGameId(NewsItem item)
    {
        // 1. Steam App ID - самый надежный
        if (item.SteamAppId.HasValue && item.SteamAppId.Value > 0)
            return $"steam:{item.SteamAppId.Value}";
        
        // 2. GOG product id
        if (!string.IsNullOrWhiteSpace(item.GameKey) && (item.GameKey.StartsWith("gog:", StringComparison.OrdinalIgnoreCase)))
            return item.GameKey.ToLowerInvariant();
        
        // 3. RAWG game ID
        if (!string.IsNullOrWhiteSpace(item.GameKey) && item.GameKey.StartsWith("rawg:", StringComparison.OrdinalIgnoreCase))
            return item.GameKey.ToLowerInvariant();
        
        // 4. GameKey как есть
        if (!string.IsNullOrWhiteSpace(item.GameKey))
            return item.GameKey.ToLowerInvariant();
        
        // 5. Не можем дедуплицировать без стабильного ключа
        return null;
    }

    /// <summary>
    /// Пересчитывает SourceQualityScore для элемента
    /// </summary>
    public static int CalculateSourceQualityScore(NewsItem item)
    {
        // The score ranges from 0 to 16. An EventAt on the first day of a month earns its 5 only
        // together with EventDateText. Example: a Steam app id (5), price and discount without an
        // end date (2), an https thumbnail containing 1080 (2) and a platform (1) give 10.
        int score = 0;
        
        // Дата
        if (item.EventAt.HasValue && (item.EventAt.Value.Day != 1 || !string.IsNullOrWhiteSpace(item.EventDateText)))
            score += 5;
        
        // Steam app id
        if (item.SteamAppId.HasValue && item.SteamAppId.Value > 0)
            score += 5;
        
        // Цена
        bool hasPrice = item.Price.HasValue || item.PriceUSD.HasValue || item.PriceRUB.HasValue;
        // Скидка
        bool hasDiscount = item.DiscountPercent.HasValue || item.SavingsPercent.HasValue;
        // Срок акции
        bool hasDealExpiration = item.DealEndsAtUtc.HasValue || item.DealEndsAt.HasValue;
        
        // The two price tiers are exclusive: all three facts add 3, price and discount alone add
        // 2, and anything less adds nothing.
        if (hasPrice && hasDiscount && hasDealExpiration)
            score += 3;
        else if (hasPrice && hasDiscount)
            score += 2;
        
        // Качество изображения
        if (item.ThumbnailUrl != null && string.Equals(item.ThumbnailUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            var url = item.ThumbnailUrl.ToString();
            // These are plain substring checks on the whole URL, so any 600 in a path or id
            // counts; only https thumbnails score at all.
            if (url.Contains("600") || url.Contains("720") || url.Contains("1080") || url.Contains("high"))
                score += 2;
            else
                score += 1;
        }
        
        // Платформа указана
        if (!string.IsNullOrWhiteSpace(item.Platform))
            score += 1;
        
        return score;
    }

    /// <summary>
    /// Выбирает лучший элемент с учетом качества источника
    /// </summary>
    public static NewsItem ChooseBetterWithScoring(NewsItem a, NewsItem b)
    {
        // Используем уже рассчитанный SourceQualityScore или вычисляем
        int scoreA = a.SourceQualityScore > 0 ? a.SourceQualityScore : CalculateSourceQualityScore(a);
        // Only a stored score of 0 or less is recomputed; a positive one is used as is, even if
        // fields have changed since it was set.
        int scoreB = b.SourceQualityScore > 0 ? b.SourceQualityScore : CalculateSourceQualityScore(b);
        
        // Ties go to a, so argument order decides between equally scored items.
        NewsItem winner = scoreA >= scoreB ? a : b;
        NewsItem loser = scoreA >= scoreB ? b : a;
        
        // Создаем новый оптимальный элемент
        var optimized = winner with 
        {
            SourceQualityScore = Math.Max(scoreA, scoreB),
            // Объединяем поля
            PriceRUB = winner.PriceRUB ?? loser.PriceRUB,
            PriceUSD = winner.PriceUSD ?? loser.PriceUSD,
            PriceEUR = winner.PriceEUR ?? loser.PriceEUR,
            PriceCNY = winner.PriceCNY ?? loser.PriceCNY,
            Price = winner.Price ?? loser.Price,
            OriginalPrice = winner.OriginalPrice ?? loser.OriginalPrice,
            ThumbnailUrl = winner.ThumbnailUrl ?? loser.ThumbnailUrl,
            EventAt = winner.EventAt ?? loser.EventAt,
            EventDateText = winner.EventDateText ?? loser.EventDateText,
            ReleaseDateUtc = winner.ReleaseDateUtc ?? loser.ReleaseDateUtc,
            DealEndsAtUtc = SelectEarliest(winner.DealEndsAtUtc, loser.DealEndsAtUtc),
            DealEndsAt = SelectEarliest(winner.DealEndsAt, loser.DealEndsAt),
            Platform = MergePlatforms(winner.Platform, loser.Platform),
            SteamAppId = winner.SteamAppId ?? loser.SteamAppId
        };
        
        // The result keeps every other field of the winner; its score is the larger input score,
        // not recomputed for the filled-in fields.
        return optimized;
    }

    /// <summary>
    /// Null on one side yields the other, and equal values return b.
    /// </summary>
    private static DateTimeOffset? SelectEarliest(DateTimeOffset? a, DateTimeOffset? b)
    {
        if (!a.HasValue) return b;
        if (!b.HasValue) return a;
        return a.Value < b.Value ? a : b;
    }

    private static string? MergePlatforms(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a)) return b;
        if (string.IsNullOrWhiteSpace(b)) return a;
        // Lists that are identical ignoring case return a unchanged, without reformatting its
        // separators.
        if (a.Equals(b, StringComparison.OrdinalIgnoreCase)) return a;
        
        // Объединяем уникальные платформы
        var platformsA = a.Split(new[] { '•', ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var platformsB = b.Split(new[] { '•', ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Distinct keeps the first spelling seen, in order; for example "PC • PS5" and "pc,
        // Switch" give "PC • PS5 • Switch".
        var combined = platformsA.Concat(platformsB).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        
        return string.Join(" • ", combined);
    }
}
