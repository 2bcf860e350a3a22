/*
 * Fetches news items from every provider at once, records each provider's outcome, and runs
 * release-date delay detection against a stored snapshot. It then fills missing discounts, merges
 * duplicates, fills missing publish times, ranks the items, caps them at MaxTotalItems, drops
 * items whose links fail a check, and caches the result. The order of these steps matters:
 * discount filling runs before merging, and publish times are filled before ranking sorts by them.
 * _discoveredAt lives as long as the instance, so publish times it assigns stay the same across
 * refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TelroRex.Services.News;

/// <summary>
/// Orchestrates news providers, produces a merged, cached snapshot.
/// </summary>
public sealed class NewsFeedService
{
    private readonly ILogger<NewsFeedService> _logger;
    private readonly NewsFeedSettings _settings;
    private readonly NewsCacheFileStore _cache;
    private readonly ReleaseDateSnapshotStore _releaseDateStore;
    private readonly NewsHttpDownloader _downloader;
    private readonly IReadOnlyList<INewsProvider> _providers;
    /// <summary>
    /// Holds the first time an item without a publish time was seen, keyed by URL key or title and
    /// compared case-insensitively, so later refreshes reuse that time instead of taking the
    /// current one.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _discoveredAt = new(StringComparer.OrdinalIgnoreCase);

    internal NewsFeedService(
        NewsFeedSettings settings,
        ILogger<NewsFeedService> logger,
        NewsCacheFileStore cache,
        ReleaseDateSnapshotStore releaseDateStore,
        NewsHttpDownloader downloader,
        IEnumerable<INewsProvider> providers)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _releaseDateStore = releaseDateStore ?? throw new ArgumentNullException(nameof(releaseDateStore));
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        // Copying the providers into a list here fixes the set of providers that every refresh
        // runs, even if the enumerable passed in changes later.
        _providers = (providers ?? throw new ArgumentNullException(nameof(providers))).ToList().AsReadOnly();
    }

    public TimeSpan CacheTtl => _settings.CacheTtl;

    /// <summary>
    /// Loads cache only
    /// </summary>
    public async Task<NewsFeedSnapshot?> LoadCacheAsync(CancellationToken cancellationToken)
    {
        return await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Performs a refresh
    /// </summary>
    public async Task<NewsFeedSnapshot> RefreshAsync(CancellationToken cancellationToken)
    {
        var all = new List<NewsItem>(_settings.MaxTotalItems * 2);
        var statuses = new List<ProviderStatus>(_providers.Count);

        // Run all providers in parallel so slow providers don't hold up fast ones
        var tasks = _providers.Select(p => FetchSafeAsync(p, cancellationToken)).ToArray();
        // FetchSafeAsync catches every exception, so one failing provider never faults WhenAll.
        // The results come back in _providers order, which is also the order of the statuses.
        var results = await Task.WhenAll(tasks).ConfigureAwait(false);

        foreach (var (providerItems, status) in results)
        {
            all.AddRange(providerItems);
            statuses.Add(status);
        }

        // This single timestamp, taken after all providers have finished, feeds both delay
        // detection and the snapshot's FetchedAt.
        var fetchedAt = DateTimeOffset.UtcNow;

        // Release date tracking and delays
        var lastKnown = await _releaseDateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var (delays, updated) = ReleaseDelayDetector.Detect(all, lastKnown, fetchedAt);
        // Delay items join the list before merging and ranking, so they pass through the same
        // pipeline as provider items.
        all.AddRange(delays);
        // The updated release-date data is saved before the link checks run, so it is kept even if
        // a later step is cancelled or throws.
        await _releaseDateStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);

        // Discounts are filled first so that merging sees DiscountPercent already copied from
        // SavingsPercent.
        var deduped = Deduplicate(NormalizeDiscountPercent(all));
        // The cap applies after ranking, so the highest-priority items survive. For example, with
        // MaxTotalItems 50 and 120 merged items, the top 50 go on to the link check.
        var merged = ApplyRanking(NormalizePublishedAt(deduped))
            .Take(_settings.MaxTotalItems)
            .ToArray();

        // The link check runs after the cap, so items it drops are not replaced and the final
        // count can fall below MaxTotalItems.
        var verified = await FilterValidUrlsAsync(merged, cancellationToken).ConfigureAwait(false);

        var snapshot = new NewsFeedSnapshot
        {
            FetchedAt = fetchedAt,
            Items = verified,
            ProviderStatuses = statuses,
        };

        // The cache is written only when every earlier step has completed.
        await _cache.SaveAsync(snapshot, cancellationToken).ConfigureAwait(false);
        return snapshot;
    }

    /// <summary>
    /// The comparison is strict, so a snapshot exactly CacheTtl old still counts as fresh. With a
    /// 15-minute TTL, one fetched 16 minutes ago is stale.
    /// </summary>
    public bool IsStale(NewsFeedSnapshot snapshot) => DateTimeOffset.UtcNow - snapshot.FetchedAt > _settings.CacheTtl;

    private async Task<(IReadOnlyList<NewsItem> Items, ProviderStatus Status)> FetchSafeAsync(INewsProvider provider, CancellationToken ct)
    {
        try
        {
            // This check sits inside the try, so a cancellation is caught below and reported as
            // that provider's error rather than propagating.
            ct.ThrowIfCancellationRequested();
            var items = await provider.FetchAsync(ct).ConfigureAwait(false);
            return (items, new ProviderStatus
            {
                ProviderName = provider.Name,
                LastSuccessUtc = DateTimeOffset.UtcNow,
                LastError = null,
                ItemsCount = items.Count,
            });
        }
        catch (Exception ex)
        {
            // Only the provider named BackendReleases logs its failure as a warning; every other
            // provider logs at debug level.
            if (string.Equals(provider.Name, "BackendReleases", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(ex, "Backend releases (games) provider failed: {Message}. Check API URL and network.", ex.Message);
            }
            else
            {
                _logger.LogDebug(ex, "News provider failed: {Provider}", provider.Name);
            }
            // A failed provider contributes no items but still gets a status, with a null
            // LastSuccessUtc and the exception message.
            return (Array.Empty<NewsItem>(), new ProviderStatus
            {
                ProviderName = provider.Name,
                LastSuccessUtc = null,
                LastError = ex.Message,
                ItemsCount = 0,
            });
        }
    }

    private async Task<IReadOnlyList<NewsItem>> FilterValidUrlsAsync(IReadOnlyList<NewsItem> items, CancellationToken cancellationToken)
    {
        // At most 8 link checks run at once. Every task is created up front and waits for a free
        // slot.
        var semaphore = new SemaphoreSlim(8);
        var results = new List<NewsItem>(items.Count);
        var tasks = items.Select(async item =>
        {
            // The wait sits outside the try, so a cancelled wait never releases a slot it did not
            // take.
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Items with Source ValreDor skip the link check and are always kept.
                if (string.Equals(item.Source, "ValreDor", StringComparison.OrdinalIgnoreCase))
                    return item;

                var ok = await _downloader.IsUrlOkAsync(item.Url, cancellationToken).ConfigureAwait(false);
                if (ok)
                    return item;

                _logger.LogDebug("Filtered 404 or invalid link: {Url}", item.Url);
                return null;
            }
            finally
            {
                semaphore.Release();
            }
        }).ToList();

        // The outcomes keep the input order, so the ranking survives; a null outcome marks a
        // dropped item.
        var outcomes = await Task.WhenAll(tasks).ConfigureAwait(false);
        foreach (var item in outcomes)
        {
            if (item != null)
                results.Add(item);
        }
        return results;
    }

    private static IReadOnlyList<NewsItem> NormalizeDiscountPercent(IEnumerable<NewsItem> items)
    {
        return items.Select(it =>
        {
            // An existing DiscountPercent wins. SavingsPercent only fills a missing one, so null
            // and 30 becomes a DiscountPercent of 30.
            if (it.DiscountPercent.HasValue) return it;
            if (it.SavingsPercent.HasValue) return it with { DiscountPercent = it.SavingsPercent };
            return it;
        }).ToList();
    }

    private static IReadOnlyList<NewsItem> Deduplicate(IEnumerable<NewsItem> items)
    {
        // The keys use default string equality, which is case-sensitive. Their precedence is
        // canonical ID, then game key, then normalized URL, then title and URL.
        var groups = items.GroupBy(static x =>
        {
            // Prefer explicit game ID from providers
            if (!string.IsNullOrWhiteSpace(x.CanonicalGameId))
                return x.CanonicalGameId!;

            // Next preference: game key from provider
            if (!string.IsNullOrWhiteSpace(x.GameKey))
                return x.GameKey!;

            // The URL key has no query or fragment, so links that differ only by query string fall
            // into the same group.
            var urlKey = NormalizeUrlKey(x.Url);
            if (urlKey is not null) return urlKey;

            // This key is reached only for relative URLs, for which NormalizeUrlKey returns null.
            return $"{x.Title}|{x.Url}";
        });

        var merged = new List<NewsItem>();
        foreach (var g in groups)
        {
            try
            {
                // If merging throws, the group falls back to its first item in enumeration order.
                merged.Add(GameDataMerger.Merge(g));
            }
            catch (Exception)
            {
                // If merge fails for any reason, fall back to the first item of the group
                merged.Add(g.First());
            }
        }

        return merged;
    }

    private static IReadOnlyList<NewsItem> ApplyRanking(IReadOnlyList<NewsItem> items)
    {
        // Primary ordering: Deals -> Releases -> Delays -> Other news
        var now = DateTimeOffset.UtcNow;

        // Deals - exclusive/timed prioritized, then highest discount
        var deals = items.Where(i => i.Kind == NewsItemKind.Deal).ToList();
        // A deal enters the top tier when its discount is at least 80 and its price is at most 5.
        // A missing price counts as 999, so a 90% deal with no price stays in the regular tier.
        // Ties go to the soonest end date, and a missing end date sorts last.
        var exclusiveTimed = deals.Where(i => i.DiscountPercent.GetValueOrDefault() >= 80 && (i.Price ?? 999) <= 5)
            .OrderByDescending(i => i.DiscountPercent.GetValueOrDefault())
            .ThenBy(i => i.DealEndsAt ?? DateTimeOffset.MaxValue)
            .ToList();

        var dealsOrdered = deals.Except(exclusiveTimed)
            .OrderByDescending(i => i.DiscountPercent.GetValueOrDefault())
            .ThenBy(i => i.DealEndsAt ?? DateTimeOffset.MaxValue)
            .ToList();

        // Upcoming releases first (scheduled games awaiting release)
        DateTimeOffset EventOrReleaseOrMax(NewsItem i) => i.EventAt ?? i.ReleaseDateUtc ?? DateTimeOffset.MaxValue;
        // A release counts as upcoming when flagged or when its event or release date is after
        // now. A release with neither date and no flag compares as not greater, so it goes to the
        // remaining releases.
        var upcoming = items.Where(i => i.Kind == NewsItemKind.Release && (i.IsUpcoming == true || (i.EventAt ?? i.ReleaseDateUtc) > now))
            .OrderBy(EventOrReleaseOrMax)
            .ToList();

        // Remaining releases and events (by EventAt)
        var remainingReleases = items.Where(i => i.Kind == NewsItemKind.Release && !upcoming.Contains(i))
            .OrderBy(EventOrReleaseOrMax)
            .ToList();

        // Delays
        var delays = items.Where(i => i.Kind == NewsItemKind.Delay)
            .OrderByDescending(i => i.PublishedAt)
            .ToList();

        // Everything else
        var others = items.Except(deals).Except(upcoming).Except(remainingReleases).Except(delays)
            .OrderByDescending(i => i.PublishedAt)
            .ToList();

        // Combine ordered sets
        return exclusiveTimed.Concat(dealsOrdered)
            .Concat(upcoming)
            .Concat(remainingReleases)
            .Concat(delays)
            .Concat(others)
            .ToArray();
    }

    private IReadOnlyList<NewsItem> NormalizePublishedAt(IReadOnlyList<NewsItem> items)
    {
        var now = DateTimeOffset.UtcNow;

        var fixedItems = new List<NewsItem>(items.Count);
        foreach (var item in items)
        {
            // MinValue marks a missing publish time; every other value is kept as given.
            if (item.PublishedAt != DateTimeOffset.MinValue)
            {
                fixedItems.Add(item);
                continue;
            }

            // Relative URLs have no URL key, so the title serves as the key.
            var key = NormalizeUrlKey(item.Url) ?? item.Title;
            if (!_discoveredAt.TryGetValue(key, out var discovered))
            {
                discovered = now;
                _discoveredAt[key] = discovered;
            }

            fixedItems.Add(item with { PublishedAt = discovered });
        }

        return fixedItems;
    }

    private static NewsItem ChooseBetter(NewsItem a, NewsItem b)
    {
        // Merge prices: Don't overwrite valid prices with null (RU store doesn't give all currencies)
        var newsItemA = a with { PriceRUB = a.PriceRUB ?? b.PriceRUB, PriceUSD = a.PriceUSD ?? b.PriceUSD, PriceEUR = a.PriceEUR ?? b.PriceEUR, PriceCNY = a.PriceCNY ?? b.PriceCNY, Price = a.Price ?? b.Price, OriginalPrice = a.OriginalPrice ?? b.OriginalPrice };
        var newsItemB = b with { PriceRUB = b.PriceRUB ?? a.PriceRUB, PriceUSD = b.PriceUSD ?? a.PriceUSD, PriceEUR = b.PriceEUR ?? a.PriceEUR, PriceCNY = b.PriceCNY ?? a.PriceCNY, Price = b.Price ?? a.Price, OriginalPrice = b.OriginalPrice ?? a.OriginalPrice };

        // Merge thumbnail: prefer a, fallback to b
        var mergedThumb = a.ThumbnailUrl ?? b.ThumbnailUrl;

        // Preserve EventAt if either has it
        var mergedEventAt = a.EventAt ?? b.EventAt;
        var mergedEventText = a.EventDateText ?? b.EventDateText;

        var newsItemAWithThumb = newsItemA with { ThumbnailUrl = mergedThumb, EventAt = mergedEventAt, EventDateText = mergedEventText };

        var aHasImage = newsItemAWithThumb.ThumbnailUrl is not null;
        var bHasImage = b.ThumbnailUrl is not null;

        if (aHasImage && !bHasImage) return newsItemAWithThumb;
        if (!aHasImage && bHasImage) return newsItemB;

        return newsItemAWithThumb.PublishedAt >= b.PublishedAt ? newsItemAWithThumb : newsItemB;
    }

    private static string? NormalizeUrlKey(Uri url)
    {
        // Relative URIs have no scheme or host, so null tells callers to use another key.
        if (!url.IsAbsoluteUri)
            return null;
        return (url.Scheme + "://" + url.Host + url.AbsolutePath).TrimEnd('/');
    }
}
