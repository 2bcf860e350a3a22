using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Contract for subscription cache storage.
/// </summary>
public interface ISubscriptionCacheStorage
{
    /// <summary>
    /// Load cached subscription info.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Cached subscription info or null if not found.</returns>
    Task<SubscriptionInfo?> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Save subscription info to cache.
    /// </summary>
    /// <param name="info">Subscription info to cache.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task SaveAsync(SubscriptionInfo info, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clear cached subscription info.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ClearAsync(CancellationToken cancellationToken = default);
}
