using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// The account's subscription and the plan rules built on it (<see cref="SubscriptionInfo"/>).
/// </summary>
public interface ISubscriptionService
{
    /// <summary>
    /// Whether the current plan grants the feature.
    /// </summary>
    Task<bool> HasFeatureAccessAsync(FeatureType feature, CancellationToken cancellationToken = default);

    /// <summary>
    /// The message shown when the plan does not grant the feature.
    /// </summary>
    string GetFeatureAccessDeniedMessage(FeatureType feature);

    /// <summary>
    /// The known subscription, from the cache when present; null when the account has none.
    /// </summary>
    Task<SubscriptionInfo?> GetCurrentSubscriptionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the subscription from the backend again.
    /// </summary>
    Task<SubscriptionInfo?> RefreshCurrentSubscriptionAsync(CancellationToken cancellationToken = default);
}
