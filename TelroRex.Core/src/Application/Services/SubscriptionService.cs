/*
 * RefreshCurrentSubscriptionAsync is the hub. It calls the API, maps the reply into a
 * SubscriptionInfo with defaults, remembers the result in _current and _loaded, and saves or
 * clears the cache to match. The access checks go through it and then judge the plan at server
 * time. GetCurrentSubscriptionAsync refreshes only until the first successful load.
 */
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Services;

/// <summary>
/// The account's plan as the backend reports it, judged by the <see cref="SubscriptionInfo"/> rules
/// at server time. Each access check reads the backend again, so a plan change counts at the next
/// operation; when the backend can't be reached the last known plan (or the cached one) is used.
/// </summary>
public sealed class SubscriptionService : ISubscriptionService, ISubscriptionGate
{
    private readonly ISubscriptionApiRepository _api;
    private readonly ISubscriptionCacheStorage _cache;
    private readonly IServerTimeProvider _serverTime;
    private readonly ILogger<SubscriptionService> _logger;
    /// <summary>
    /// Holds the last plan read from the backend. It is null both before any load and when the
    /// backend reported no subscription, which is why _loaded is tracked separately.
    /// </summary>
    private SubscriptionInfo? _current;
    private bool _loaded;

    public SubscriptionService(
        ISubscriptionApiRepository api,
        ISubscriptionCacheStorage cache,
        IServerTimeProvider serverTime,
        ILogger<SubscriptionService> logger)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _serverTime = serverTime ?? throw new ArgumentNullException(nameof(serverTime));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<bool> HasFeatureAccessAsync(FeatureType feature, CancellationToken cancellationToken = default)
    {
        var info = await RefreshCurrentSubscriptionAsync(cancellationToken).ConfigureAwait(false);
        var now = _serverTime.UtcNow;
        // A null subscription or an unlisted FeatureType gives false. Each listed feature is
        // judged at the server's time.
        return info is not null && feature switch
        {
            FeatureType.VpnConnection => info.HasVpnAccess(now),
            FeatureType.ProxyConnection => info.HasProxyAccess(now),
            FeatureType.GameBoost => info.HasGameBoostAccess(now),
            FeatureType.SplitTraffic => info.HasSplitTrafficAccess(now),
            _ => false,
        };
    }

    public string GetFeatureAccessDeniedMessage(FeatureType feature) => feature switch
    {
        FeatureType.VpnConnection => "An active subscription is required to connect.",
        FeatureType.ProxyConnection => "Proxy mode requires a Premium or Family plan.",
        FeatureType.GameBoost => "Game Boost requires a Premium or Family plan.",
        FeatureType.SplitTraffic => "Split traffic requires a Premium or Family plan.",
        _ => "Your plan does not include this feature.",
    };

    /// <summary>
    /// After the first successful refresh, this returns the remembered plan without a network call,
    /// even when that plan is null.
    /// </summary>
    public async Task<SubscriptionInfo?> GetCurrentSubscriptionAsync(CancellationToken cancellationToken = default) =>
        _loaded ? _current : await RefreshCurrentSubscriptionAsync(cancellationToken).ConfigureAwait(false);

    public async Task<SubscriptionInfo?> RefreshCurrentSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        SubscriptionStatusResponse? details;
        try
        {
            details = await _api.GetSubscriptionDetailsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SubscriptionTransientException ex)
        {
            _logger.LogWarning(ex, "Subscription check failed; using the last known plan");
            // Only SubscriptionTransientException falls back here; other API exceptions propagate.
            // Before any successful load the cache answers, and after one the in-memory plan does.
            // Neither case changes _current or _loaded.
            return _loaded ? _current : await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        }

        // A null reply means no subscription. Missing fields take defaults: a reply with only an
        // end date becomes plan "basic" with 7 connections, access level 1 and no priority
        // support. A missing end date becomes DateTime.MinValue.
        _current = details is null ? null : new SubscriptionInfo
        {
            PlanType = details.PlanType ?? "basic",
            PlanSku = details.PlanSku,
            PlanName = details.PlanName,
            EndDate = details.EndDate ?? DateTime.MinValue,
            MaxConnections = details.MaxConnections ?? 7,
            ServerAccessLevel = details.ServerAccessLevel ?? 1,
            HasPrioritySupport = details.PrioritySupport ?? false,
            Email = details.Email,
        };
        _loaded = true;
        // The cache mirrors the latest backend answer, so a later transient failure falls back to
        // that answer.
        await (_current is null ? _cache.ClearAsync(cancellationToken) : _cache.SaveAsync(_current, cancellationToken)).ConfigureAwait(false);
        return _current;
    }

    public async Task<bool> HasActiveSubscriptionAsync(CancellationToken cancellationToken = default) =>
        await HasFeatureAccessAsync(FeatureType.VpnConnection, cancellationToken).ConfigureAwait(false);

    public async Task<bool> HasGameBoostDedicatedServerAccessAsync(CancellationToken cancellationToken = default)
    {
        var info = await RefreshCurrentSubscriptionAsync(cancellationToken).ConfigureAwait(false);
        // Requires Game Boost access plus a server access level of at least 2. A reply that omits
        // the level defaults to 1 and never qualifies.
        return info is not null && info.HasGameBoostAccess(_serverTime.UtcNow) && info.ServerAccessLevel >= 2;
    }
}
