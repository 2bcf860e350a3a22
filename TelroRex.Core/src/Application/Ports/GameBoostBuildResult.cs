using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Config is null when nothing is boosted; EffectiveServer is the relay the games use;
/// ProcessCount counts the boosted processes; WarningMessage explains any fallback.
/// </summary>
public sealed record GameBoostBuildResult(
    GameBoostConfig? Config,
    VpnServerEntity? EffectiveServer,
    int ProcessCount,
    string? WarningMessage = null);
