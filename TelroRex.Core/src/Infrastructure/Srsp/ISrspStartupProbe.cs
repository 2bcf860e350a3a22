using System.Net;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Checks that the daemon actually serves traffic after startup, beyond
/// what the control plane reports.
/// </summary>
public interface ISrspStartupProbe
{
    /// <summary>
    /// Probes the daemon's listener and reports whether it is reachable.
    /// </summary>
    Task<SrspStartupProbeResult> ProbeAsync(SrspStartupProbeRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Startup HTTPS probe after SRSP connect + optional system proxy.</summary>
public sealed record SrspStartupProbeResult(string Url, HttpStatusCode StatusCode);
