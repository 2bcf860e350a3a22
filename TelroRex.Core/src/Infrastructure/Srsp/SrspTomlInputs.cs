using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Everything <see cref="SrspTomlWriter.Render"/> needs for one session's <c>client.toml</c>.
/// </summary>
public sealed record SrspTomlInputs
{
    public required VpnServerEntity Server { get; init; }
    public required ConnectionCredentials Credentials { get; init; }
    public ConnectionMode ConnectionMode { get; init; } = ConnectionMode.Vpn;
    public ProxyModePolicy ProxyModePolicy { get; init; } = ProxyModePolicy.ProxyAll;

    /// <summary>
    /// The user's proxy-only domain list; null or empty uses the defaults.
    /// </summary>
    public IReadOnlyList<string>? ProxyDomains { get; init; }
    public bool ProxyYouTube { get; init; } = true;
    public bool ProxyTwitch { get; init; }
    public bool ProxySteam { get; init; }
    public bool ProxyBattleNet { get; init; }

    /// <summary>
    /// Processes of games set to the direct route.
    /// </summary>
    public IReadOnlyList<string>? GamesDirectProcessNames { get; init; }
    public GameBoostConfig? GameBoost { get; init; }
    public ShoppingBoostConfig? ShoppingBoost { get; init; }
    public KimiRouteConfig? KimiRoute { get; init; }
    public SmartModeRemoteConfig? SmartModeRemoteConfig { get; init; }

    /// <summary>
    /// Port of the local HTTP/SOCKS inbound on 127.0.0.1.
    /// </summary>
    public int MixedInboundPort { get; init; } = SrspTomlWriter.DefaultMixedInboundPort;
    public bool SessionRotation { get; init; }
    public bool StableConnection { get; init; }
    public bool AdblockEnabled { get; init; }
    public bool DnsShieldEnabled { get; init; }

    /// <summary>
    /// Omits the keys an older srsp_client does not know.
    /// </summary>
    public bool LegacyDaemonCompatibility { get; init; }

    /// <summary>
    /// Sends a relay chain's traffic straight to its egress hop.
    /// </summary>
    public bool ForceRelayChainEgressFallback { get; init; }

    /// <summary>
    /// Loopback address the daemon's DNS listens on (see SrspDnsEndpoint).
    /// </summary>
    public string DnsListenAddress { get; init; } = "127.0.0.1";
    public string TunInterfaceName { get; init; } = "TelroRex";
    public string TunAddress { get; init; } = "10.66.0.2/24";
    public int TunMtu { get; init; } = 1400;
}
