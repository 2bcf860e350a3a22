namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// The user's stored Game Boost settings.
/// </summary>
public sealed record GameBoostSettings
{
    public bool Enabled { get; init; }

    public GameBoostServerSelectionMode ServerSelectionMode { get; init; }

    /// <summary>
    /// Server used when ServerSelectionMode is Manual.
    /// </summary>
    public string? ManualServerId { get; init; }

    public IReadOnlyList<GameProfile> ConfiguredGames { get; init; } = [];

    public DateTimeOffset? LastScanUtc { get; init; }

    public bool OffloadSteamDownloads { get; init; }

    public bool AutoGameAdapter { get; init; }

    public bool BrowserSecondaryAdapter { get; init; }

    /// <summary>
    /// True when at least one configured game is enabled.
    /// </summary>
    public bool HasEnabledGames => ConfiguredGames.Any(game => game.IsEnabled);
}
