namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Transport knobs the backend may push; a null value keeps the client's default.
/// </summary>
public sealed record SmartModeRemoteConfig
{
    public bool? BlockUdp443Quic { get; init; }
    public int? SessionRotationSeconds { get; init; }
    public bool? CanonicalSessionEnabled { get; init; }
    public bool? NativeUdpEnabled { get; init; }
    public int? NativeUdpMaxPayload { get; init; }
    public string? NativeUdpOversizedPolicy { get; init; }
    public bool? NativeUdpDuplicateRealtime { get; init; }
    public bool? GameRealtimeUdpOverTunnel { get; init; }
    public string? GameP2PFallbackPolicy { get; init; }
    public int? GameP2PNoReplyPackets { get; init; }
    public int? GameP2PNoReplyTimeoutMs { get; init; }
    public int? GameP2PSuppressTtlSecs { get; init; }

    /// <summary>
    /// Splits the TLS ClientHello across segments; off unless the backend turns it on.
    /// </summary>
    public bool? HelloSplitEnabled { get; init; }
}
