using System;

namespace TelroRex.Services.News;

/// <summary>
/// What a news card shows about one item.
/// </summary>
public enum NewsItemKind
{
    Other,
    Deal,
    Release,
    Delay,
}

/// <summary>
/// One item of the feed as a provider reports it. A record of scalar members only, so
/// <c>with</c> copies and value equality (Except, Contains in the ranking) compare every field; it
/// round-trips through JSON for the cache file.
/// </summary>
public sealed record NewsItem
{
    public NewsItemKind Kind { get; init; }
    public required string Title { get; init; }
    public string? Summary { get; init; }
    public required Uri Url { get; init; }
    public required string Source { get; init; }

    /// <summary>
    /// DateTimeOffset.MinValue marks an item with no publish date.
    /// </summary>
    public DateTimeOffset PublishedAt { get; init; }

    /// <summary>
    /// May be relative (StopGame images); the view resolves it against the item's host.
    /// </summary>
    public Uri? ThumbnailUrl { get; set; }

    public string? StoreDisplay { get; init; }
    public string? StoreKey { get; init; }
    public string? Store { get; init; }
    public string? GameKey { get; init; }
    public string? CanonicalGameId { get; init; }
    public uint? SteamAppId { get; init; }
    public string? Platform { get; init; }
    public bool? IsDlc { get; init; }

    public DateTimeOffset? ReleaseDateUtc { get; init; }
    public DateTimeOffset? EventAt { get; init; }
    public string? EventDateText { get; init; }
    public bool? IsUpcoming { get; init; }

    public decimal? DiscountPercent { get; init; }
    public decimal? SavingsPercent { get; init; }
    public decimal? Price { get; set; }
    public decimal? OriginalPrice { get; set; }
    public long? PriceRawMinor { get; set; }
    public long? OriginalPriceRawMinor { get; set; }
    public decimal? PriceRUB { get; init; }
    public decimal? PriceUSD { get; init; }
    public decimal? PriceEUR { get; init; }
    public decimal? PriceCNY { get; init; }
    public DateTimeOffset? DealEndsAt { get; init; }
    public DateTimeOffset? DealEndsAtUtc { get; init; }

    /// <summary>
    /// 0 means not computed yet.
    /// </summary>
    public int SourceQualityScore { get; init; }
}
