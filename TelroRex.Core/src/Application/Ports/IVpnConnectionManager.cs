using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// ProxyAll is the default in ConnectAsync; ProxyOnlyList uses proxyDomains.
/// </summary>
public enum ProxyModePolicy
{
    ProxyAll,
    ProxyOnlyList
}

/// <summary>
/// Routing intent / diagnostics class for a logical VPN connection.
/// Does not replace <see cref="VpnConnectionState"/> lifecycle.
/// </summary>
public enum RouteProfile
{
    /// <summary>Normal TUN routing.</summary>
    Default,

    /// <summary>Pinned relay binary + stable QUIC-oriented telemetry.</summary>
    Stable,

    /// <summary>Game endpoint steered through boost server + TUN exclusion.</summary>
    GamingStrict,

    /// <summary>Strongest correctness: DNS proxy + TUN hijack + stable relay preference.</summary>
    FullTunnel
}

/// <summary>
/// Transport health signal for QUIC keepalive loss (distinct from lifecycle <see cref="VpnConnectionState"/>).
/// </summary>
public enum SessionTransportHealth
{
    /// <summary>
    /// No keepalive trouble seen.
    /// </summary>
    Healthy,

    /// <summary>Failure score rising; logs/UI show warning only.</summary>
    Suspect,

    /// <summary>Weak-signal instrumentation hook. Advisory only: observation
    /// countdown still controls exactly one controlled refresh cycle.</summary>
    Degraded,

    /// <summary>Post-refresh observation countdown; ignore duplicate triggers.</summary>
    Recovering
}

/// <summary>
/// Why TransportHealth changed; Unknown when no cause is given.
/// </summary>
public enum SessionTransportHealthReason
{
    Unknown,

    /// <summary>Daemon reported the direct SRSP→server path is dead.</summary>
    SrspUpstreamCircuitBreaker,

    /// <summary>Network just changed and protected keepalives are failing.</summary>
    RecentNetworkChangeKeepaliveFailures,
}

/// <summary>
/// Public contract for VPN connection operations.
/// Defines the operations available from the application layer.
/// </summary>
public interface IVpnConnectionManager
{
    /// <summary>
    /// Gets the current connection state.
    /// </summary>
    VpnConnectionState CurrentState { get; }

    /// <summary>
    /// Gets the proxy address if running in proxy mode.
    /// Returns null if not in proxy mode or not connected.
    /// </summary>
    string? ProxyAddress { get; }

    /// <summary>
    /// Gets the current connected server, if any.
    /// </summary>
    VpnServerEntity? CurrentServer { get; }

    /// <summary>
    /// Runtime options used for the current connection, if any.
    /// </summary>
    ConnectionOptions? CurrentConnectionOptions { get; }

    /// <summary>
    /// Best-known QUIC session transport health (does not change <see cref="VpnConnectionState"/>).
    /// </summary>
    SessionTransportHealth TransportHealth { get; }

    /// <summary>
    /// Occurs when the connection state changes.
    /// </summary>
    event EventHandler<VpnConnectionStateChangedEventArgs>? StateChanged;

    /// <summary>
    /// Occurs when protected keepalive failure suspicion changes.
    /// </summary>
    event EventHandler<SessionTransportHealthChangedEventArgs>? TransportHealthChanged;

    /// <summary>
    /// Notifies the manager that the network environment has changed.
    /// </summary>
    void NotifyNetworkEnvironmentChanged(
        NetworkEnvironmentChangeKind kind = NetworkEnvironmentChangeKind.Unknown);

    /// <summary>
    /// Connect to a VPN server.
    /// </summary>
    /// <param name="server">Server to connect to.</param>
    /// <param name="credentials">Connection credentials.</param>
    /// <param name="connectionMode">Connection mode (Proxy or VPN).</param>
    /// <param name="proxyDomains">Legacy proxy-only domain list.</param>
    /// <param name="proxyModePolicy">Whether proxy mode proxies all domains or only the list.</param>
    /// <param name="proxyYouTube">Whether YouTube domains should be included in the proxy lists.</param>
    /// <param name="proxyTwitch">Whether Twitch domains should be included in the proxy lists.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <param name="connectionOptions">Runtime options for the connection.</param>
    Task ConnectAsync(
        VpnServerEntity server,
        ConnectionCredentials credentials,
        ConnectionMode connectionMode = ConnectionMode.Vpn,
        string[]? proxyDomains = null,
        ProxyModePolicy proxyModePolicy = ProxyModePolicy.ProxyAll,
        bool proxyYouTube = true,
        bool proxyTwitch = false,
        ConnectionOptions? connectionOptions = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Disconnect from the current VPN server.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get current connection statistics.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Connection statistics.</returns>
    Task<ConnectionStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default);
}
