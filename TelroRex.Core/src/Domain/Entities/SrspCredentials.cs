namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// SRSP (GhostCloak) session credentials from the connect API's "srsp" block.
/// </summary>
public sealed record SrspCredentials
{
    public string Host { get; init; } = string.Empty;

    public int Port { get; init; }

    public string Uuid { get; init; } = string.Empty;

    /// <summary>
    /// "reality" or "standard"; a blank value is decided by whether a public key is present.
    /// </summary>
    public string? TransportMode { get; init; }

    public string? ServerName { get; init; }

    public string? MasqueradeDomain { get; init; }

    public string? PublicKey { get; init; }

    public string? RealityPublicKey { get; init; }

    /// <summary>
    /// The next REALITY key during a key rotation.
    /// </summary>
    public string? RealityPublicKeyNext { get; init; }

    public string? TlsFingerprint { get; init; }

    /// <summary>
    /// Alternative "host:port" endpoints of the same server.
    /// </summary>
    public IReadOnlyList<string>? AltServers { get; init; }

    /// <summary>
    /// "host:port" of the egress hop of a relay chain; blank for a direct server.
    /// </summary>
    public string? ChainEgress { get; init; }

    public string? ChainEgressMode { get; init; }

    public string? ChainEgressPublicKey { get; init; }

    public string? ChainEgressPublicKeyNext { get; init; }

    public string? ChainEgressMasqueradeDomain { get; init; }

    public string? ChainEgressSni { get; init; }

    /// <summary>
    /// "relay" for the entry node of a relay chain.
    /// </summary>
    public string? Role { get; init; }

    /// <summary>
    /// Server's say on canonical sessions; null leaves it to the client's remote config.
    /// </summary>
    public bool? CanonicalSessionEnabled { get; init; }

    /// <summary>
    /// The TLS SNI / masquerade domain: MasqueradeDomain, else ServerName, else Host.
    /// </summary>
    public string EffectiveMasqueradeDomain =>
        new[] { MasqueradeDomain, ServerName, Host }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim()
        ?? string.Empty;

    /// <summary>
    /// The REALITY public key: RealityPublicKey, else PublicKey.
    /// </summary>
    public string? EffectiveRealityPublicKey =>
        !string.IsNullOrWhiteSpace(RealityPublicKey) ? RealityPublicKey : PublicKey;
}
