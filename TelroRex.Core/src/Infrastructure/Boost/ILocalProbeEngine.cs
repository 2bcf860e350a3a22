using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Infrastructure.Boost;

/// <summary>
/// Lightweight per-server probe that produces one measurement item per
/// server.
/// </summary>
public interface ILocalProbeEngine
{
    /// <summary>
    /// Returns one item per server in the list, so callers can match results back to the servers
    /// they passed in.
    /// </summary>
    Task<IReadOnlyList<BoostMeasurementItemDto>> ProbeAsync(
        IReadOnlyList<VpnServerEntity> servers,
        CancellationToken cancellationToken = default);
}
