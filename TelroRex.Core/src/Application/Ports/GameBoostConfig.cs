using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Game Boost part of a connection: which processes are boosted or sent direct, and through
/// which outbound.
/// </summary>
public sealed record GameBoostConfig
{
    /// <summary>
    /// "proxy" for the main relay, "game-proxy" for a dedicated game relay.
    /// </summary>
    public required string OutboundTag { get; init; }
    public IReadOnlyList<string> ProcessNames { get; init; } = [];
    public IReadOnlyList<string> ProfileIds { get; init; } = [];
    public IReadOnlyList<string> DirectProcessNames { get; init; } = [];
    public IReadOnlyList<string> DirectProfileIds { get; init; } = [];
    public bool OffloadSteamDownloads { get; init; }
    public bool AutoGameAdapter { get; init; }
    public bool BrowserSecondaryAdapter { get; init; }
    public VpnServerEntity? DedicatedServer { get; init; }
    public ConnectionCredentials? DedicatedCredentials { get; init; }

    /// <summary>
    /// Dedicated path needs server, credentials and the "game-proxy" tag (case-insensitive).
    /// </summary>
    public bool UsesDedicatedOutbound => DedicatedServer is not null && DedicatedCredentials is not null && string.Equals(OutboundTag, "game-proxy", StringComparison.OrdinalIgnoreCase);
}
