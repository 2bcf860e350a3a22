/*
 * Asks the API whether a subscription is active, or for its details, which may be null.
 */
namespace TelroRex.Core.Application.Ports;

public interface ISubscriptionApiRepository
{
    Task<bool> HasActiveSubscriptionAsync(CancellationToken cancellationToken = default);

    Task<TelroRex.Core.Application.DTOs.SubscriptionStatusResponse?> GetSubscriptionDetailsAsync(CancellationToken cancellationToken = default);
}
