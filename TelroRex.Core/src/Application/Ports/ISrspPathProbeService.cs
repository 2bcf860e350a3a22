using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// TCP-only SRSP/UDP/idle probe against catalog HysteriaTuic servers.
/// No Go/bridge/PID/firewall/route/adapter side effects.
/// </summary>
public interface ISrspPathProbeService
{
    /// <summary>
    /// An empty server list yields a report with nothing probed.
    /// </summary>
    Task<SrspPathProbeReport> RunAsync(
        IReadOnlyList<VpnServerEntity> servers,
        CancellationToken cancellationToken = default);
}
