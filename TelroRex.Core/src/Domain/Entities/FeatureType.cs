namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// Which VPN product task the user selected for a connect attempt.
/// </summary>
public enum FeatureType
{
    /// <summary>Base VPN secure connect.</summary>
    VpnConnection,
    /// <summary>Proxy-only connection.</summary>
    ProxyConnection,
    /// <summary>GameBoost task.</summary>
    GameBoost,
    /// <summary>Split-Traffic: direct/proxy split.</summary>
    SplitTraffic
}
