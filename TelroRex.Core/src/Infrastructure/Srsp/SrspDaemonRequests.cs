namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Starts <c>srsp_client --config {ConfigPath}</c>, with <c>--pipe {PipeName}</c> when one is given.
/// </summary>
public sealed record SrspDaemonStartRequest(string ExecutablePath, string ConfigPath, string? PipeName = null);

public sealed class SrspDaemonExitedEventArgs : EventArgs
{
    public SrspDaemonExitedEventArgs(int exitCode) => ExitCode = exitCode;

    public int ExitCode { get; }
}

/// <summary>
/// An HTTPS request to Url through the daemon's <c>mixed_listen</c> port.
/// </summary>
public sealed record SrspStartupProbeRequest(int MixedInboundPort, Uri Url, TimeSpan Timeout);

/// <summary>
/// The TUN interface to wait for.
/// </summary>
public sealed record SrspTunReadinessRequest(string InterfaceName, string Address, TimeSpan Timeout);
