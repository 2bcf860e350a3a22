using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Finds installed games and checks game entries.
/// </summary>
public interface IGameDiscoveryService
{
    Task<IReadOnlyList<GameProfile>> ScanInstalledGamesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Fills the id and process names of an entry from its executable.
    /// </summary>
    GameProfile NormalizeEntry(GameProfile profile);

    /// <summary>
    /// False for entries that are not games (launchers, browsers, tools).
    /// </summary>
    bool IsSupportedGameProfile(GameProfile profile);

    /// <summary>
    /// Checks that the game's executable is still on disk.
    /// </summary>
    Task<GameValidationResult> ValidateGameAsync(string? primaryExePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// Whether a game's executable exists.
/// </summary>
public sealed record GameValidationResult(bool Exists)
{
    public bool IsMissing => !Exists;
}
