using TelroRex.Core.Application.Ports;
using TelroRex.Core.Infrastructure.Windows;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// System proxy facade used by the SRSP session orchestrator to capture,
/// apply, restore and clear the system proxy during the session lifecycle.
/// </summary>
public interface ISrspSystemProxy
{
    /// <summary>Snapshot of the current system proxy state.</summary>
    ProxyState CaptureCurrentState();

    /// <summary>
    /// Restore the system proxy back to the snapshot returned by
    /// <see cref="CaptureCurrentState"/>.
    /// </summary>
    void RestoreState(ProxyState state);

    /// <summary>
    /// Apply the system proxy for proxy mode.
    /// </summary>
    void Apply(ILogger logger, int port, ProxyModePolicy policy, string[] domains, bool proxyYouTube, bool proxyTwitch, bool proxySteam = false, bool proxyBattleNet = false);

    /// <summary>
    /// Clear any system proxy state used by proxy mode for a TUN-only session.
    /// </summary>
    void ClearForTunOnlySession(ILogger logger);
}
