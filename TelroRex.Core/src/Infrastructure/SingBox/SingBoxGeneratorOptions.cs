/*
 * Immutable, init-only settings record: `Server` and `Credentials` must be set, and the rest is
 * optional. Defaults are VPN mode, strict routing, an MTU of 1400, the Stable route profile and
 * YouTube through the proxy.
 */
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Infrastructure.SingBox;

public sealed record SingBoxGeneratorOptions
{
    public required VpnServerEntity Server { get; init; }

    public required ConnectionCredentials Credentials { get; init; }

    public ConnectionMode ConnectionMode { get; init; } = ConnectionMode.Vpn;

    public GameRoutingProfile GameRoutingProfile { get; init; }

    /// <summary>
    /// Computed from `ConnectionMode` on every read and cannot be set directly. With the default
    /// Vpn mode it is false.
    /// </summary>
    public bool IsProxyMode => ConnectionMode == ConnectionMode.Proxy;

    /// <summary>
    /// This and the two string properties below are non-nullable but neither required nor
    /// defaulted. If left unset they hold null.
    /// </summary>
    public string[] ProxyDomains { get; init; }

    public ProxyModePolicy ProxyModePolicy { get; init; }

    public string TunInterfaceName { get; init; }

    public string TunAddress { get; init; }

    /// <summary>
    /// Nullable: null means no port is given. The secret below may also be null on its own.
    /// </summary>
    public int? ClashApiPort { get; init; }

    public string? ClashApiSecret { get; init; }

    public bool AllowLegacyMixedInbound { get; init; }

    public int? MixedInboundPort { get; init; }

    /// <summary>
    /// True unless set otherwise, like the MTU below, which is 1400 if not set.
    /// </summary>
    public bool StrictRoute { get; init; } = true;

    public int TunMtu { get; init; } = 1400;

    /// <summary>YouTube SNI / IP CIDR rules — direct when toggle is off.</summary>
    public bool ProxyYouTube { get; init; } = true;

    /// <summary>Twitch SNI rule — direct when toggle is off.</summary>
    public bool ProxyTwitch { get; init; }

    public RouteProfile RouteProfile { get; init; } = RouteProfile.Stable;

    public bool ForceMarathonAllProxy { get; init; }

    public bool MinimalDiagnosticTun { get; init; }

    public bool TapirPreferDirect { get; init; }

    public ProxyOnlyListRoutingSnapshot? ProxyOnlyListRouting { get; init; }

    public GameBoostConfig? GameBoost { get; init; }

    public IReadOnlyList<string>? GamesDirectProcessNames { get; init; }
}
