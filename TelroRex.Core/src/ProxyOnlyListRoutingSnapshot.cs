namespace TelroRex.Core;

/// <summary>
/// 代理模式下各组路由域名后缀的快照。
/// </summary>
public sealed class ProxyOnlyListRoutingSnapshot
{
    /// <summary>用户强制直连的后缀。</summary>
    public required string[] UserForceDirect { get; init; }

    /// <summary>用户强制代理的后缀。</summary>
    public required string[] UserForceProxy { get; init; }

    /// <summary>内嵌直连后缀。</summary>
    public required string[] EmbeddedDirect { get; init; }

    /// <summary>游戏直连后缀。</summary>
    public required string[] GamingDirect { get; init; }

    /// <summary>合并后的 DNS / 地理直连后缀。</summary>
    public required string[] DnsGeoDirectMerged { get; init; }

    /// <summary>规范化时因重复而丢弃的输入条数。</summary>
    public int DuplicateInputsDropped { get; init; }

    /// <summary>直连与代理后缀之间的冲突条数。</summary>
    public int UserDirectProxyConflictCount { get; init; }
}
