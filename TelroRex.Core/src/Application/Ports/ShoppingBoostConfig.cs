using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

public sealed record ShoppingBoostConfig
{
    public required string OutboundTag { get; init; }

    /// <summary>
    /// Shopping location (ShoppingBoostLocations id) whose domains are routed.
    /// </summary>
    public required string LocationId { get; init; }
    public VpnServerEntity? DedicatedServer { get; init; }
    public ConnectionCredentials? DedicatedCredentials { get; init; }

    /// <summary>
    /// Dedicated path needs server, credentials and the "shopping-proxy" tag (case-insensitive).
    /// </summary>
    public bool UsesDedicatedOutbound => DedicatedServer is not null && DedicatedCredentials is not null && string.Equals(OutboundTag, "shopping-proxy", StringComparison.OrdinalIgnoreCase);
}
