namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Checks that the daemon's TUN interface and its route are present,
/// independent of any DNS-level query.
/// </summary>
public interface ISrspTunReadinessProbe
{
    /// <summary>
    /// Reports whether the TUN interface is ready.
    /// </summary>
    Task<bool> IsReadyAsync(SrspTunReadinessRequest request, CancellationToken cancellationToken = default);
}
