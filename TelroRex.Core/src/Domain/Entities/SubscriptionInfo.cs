namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// Represents subscription information and limits.
/// </summary>
public sealed record SubscriptionInfo
{
    /// <summary>
    /// Gets the subscription plan type.
    /// </summary>
    public required string PlanType { get; init; }

    /// <summary>
    /// Gets the published plan SKU, e.g. basic_2years.
    /// </summary>
    public string? PlanSku { get; init; }

    /// <summary>
    /// Gets the published plan display name.
    /// </summary>
    public string? PlanName { get; init; }

    /// <summary>
    /// Gets the subscription end date.
    /// </summary>
    public required DateTime EndDate { get; init; }

    /// <summary>
    /// Gets the maximum allowed simultaneous connections.
    /// </summary>
    public int MaxConnections { get; init; } = 7;

    /// <summary>
    /// Gets the server access level: 1 = shared servers only, 2 = shared + dedicated.
    /// </summary>
    public int ServerAccessLevel { get; init; } = 1;

    /// <summary>
    /// Gets a value indicating whether the subscription has priority support.
    /// </summary>
    public bool HasPrioritySupport { get; init; }

    /// <summary>
    /// Gets the email of the subscription account.
    /// </summary>
    public string? Email { get; init; }

    /// <summary>
    /// Checks if the subscription is currently active.
    /// </summary>
    public bool IsActive() => IsActive(DateTime.UtcNow);

    /// <summary>
    /// Checks if the subscription is active at the given time.
    /// </summary>
    public bool IsActive(DateTime utcNow) => utcNow < EndDate;

    /// <summary>
    /// Gets the remaining days of the subscription.
    /// </summary>
    public int GetRemainingDays() => GetRemainingDays(DateTime.UtcNow);

    /// <summary>
    /// Gets the remaining days of the subscription at the given time.
    /// </summary>
    public int GetRemainingDays(DateTime utcNow) => Math.Max(0, (EndDate - utcNow).Days);

    /// <summary>
    /// Checks if the subscription has access to deterministic Game Boost routing.
    /// </summary>
    public bool HasGameBoostAccess() => HasGameBoostAccess(DateTime.UtcNow);

    /// <summary>
    /// Checks if the subscription has access to deterministic Game Boost routing at the given time.
    /// </summary>
    public bool HasGameBoostAccess(DateTime utcNow)
        => IsActive(utcNow) && GetNormalizedPlanType() is "premium" or "family";

    /// <summary>
    /// Checks if the subscription has access to split traffic / automatic bypass routing.
    /// </summary>
    public bool HasSplitTrafficAccess() => HasSplitTrafficAccess(DateTime.UtcNow);

    /// <summary>
    /// Checks if the subscription has access to split traffic / automatic bypass routing at the given time.
    /// </summary>
    public bool HasSplitTrafficAccess(DateTime utcNow)
        => IsActive(utcNow) && GetNormalizedPlanType() is "premium" or "family";

    /// <summary>
    /// Checks if the subscription includes the Family+ entitlement.
    /// </summary>
    public bool HasFamilyPlusAccess() => HasFamilyPlusAccess(DateTime.UtcNow);

    /// <summary>
    /// Checks if the subscription includes the Family+ entitlement at the given time.
    /// </summary>
    public bool HasFamilyPlusAccess(DateTime utcNow)
        => IsActive(utcNow) && GetNormalizedPlanType() == "family";

    /// <summary>
    /// Checks if the subscription has access to VPN transport.
    /// </summary>
    public bool HasVpnAccess() => HasVpnAccess(DateTime.UtcNow);

    /// <summary>
    /// Checks if the subscription has access to VPN transport at the given time.
    /// </summary>
    public bool HasVpnAccess(DateTime utcNow) => IsActive(utcNow);

    /// <summary>
    /// Checks if the subscription has access to on-demand HTTP proxy.
    /// </summary>
    public bool HasProxyAccess() => HasProxyAccess(DateTime.UtcNow);

    /// <summary>
    /// Checks if the subscription has access to on-demand HTTP proxy at the given time.
    /// </summary>
    public bool HasProxyAccess(DateTime utcNow)
        => IsActive(utcNow) && GetNormalizedPlanType() is "premium" or "family";

    /// <summary>
    /// Checks if the subscription is within 7 days of expiry.
    /// </summary>
    public bool IsExpiringSoon() => IsExpiringSoon(DateTime.UtcNow);

    /// <summary>
    /// Checks if the subscription is within 7 days of expiry at the given time.
    /// </summary>
    public bool IsExpiringSoon(DateTime utcNow) => IsActive(utcNow) && GetRemainingDays(utcNow) <= 7;

    /// <summary>
    /// Gets the plan type normalized to lowercase English code.
    /// </summary>
    public string GetNormalizedPlanType() => PlanType.ToLowerInvariant() switch
    {
        "basic" or "basic_monthly" or "basic_yearly" or "basic_2years" => "basic",
        "premium" or "premium_monthly" or "premium_yearly" or "premium_2years" => "premium",
        "family_yearly" or "family_2years" or "family_monthly" or "family" => "family",
        _ => "basic"
    };

}
