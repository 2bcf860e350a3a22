using System;
using System.Collections.Generic;

namespace TelroRex.Services.News;

/// <summary>
/// The result of one refresh: the ranked items and how each provider fared. Saved as the cache file.
/// </summary>
public sealed record NewsFeedSnapshot
{
    public DateTimeOffset FetchedAt { get; init; }
    public IReadOnlyList<NewsItem> Items { get; init; } = Array.Empty<NewsItem>();
    public IReadOnlyList<ProviderStatus>? ProviderStatuses { get; init; }
}

/// <summary>
/// Outcome of one provider's fetch; LastError is set when it failed.
/// </summary>
public sealed record ProviderStatus
{
    public required string ProviderName { get; init; }
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public string? LastError { get; init; }
    public int ItemsCount { get; init; }
}
