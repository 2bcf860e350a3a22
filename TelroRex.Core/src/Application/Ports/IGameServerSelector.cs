using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Measures relays and picks the one with the lowest latency for games.
/// </summary>
public interface IGameServerSelector
{
    Task<IReadOnlyDictionary<string, GameServerLatency>> MeasureServersAsync(
        IReadOnlyList<VpnServerEntity> servers,
        CancellationToken cancellationToken = default);

    Task<GameServerSelectionResult> SelectServerAsync(
        IReadOnlyList<VpnServerEntity> servers,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Server is null when none could be selected; Reason says why it was chosen.
/// </summary>
public sealed record GameServerSelectionResult(
    VpnServerEntity? Server,
    IReadOnlyDictionary<string, GameServerLatency> Latencies,
    string Reason);

/// <summary>
/// One latency measurement; PingMilliseconds is null when the server could not be reached.
/// </summary>
public sealed record GameServerLatency(
    string ServerId,
    int? PingMilliseconds,
    bool FromCache,
    DateTimeOffset MeasuredAtUtc);
