using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Subscription gate for VPN connect and GameBoost activation.
/// </summary>
public interface ISubscriptionGate
{
    /// <summary>
    /// Active subscription that unlocks VPN connect.
    /// </summary>
    Task<bool> HasActiveSubscriptionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether the account has access to dedicated GameBoost servers.
    /// </summary>
    Task<bool> HasGameBoostDedicatedServerAccessAsync(CancellationToken cancellationToken = default);
}
