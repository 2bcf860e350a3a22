namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// One game the user boosts: its executables and how its traffic is routed.
/// </summary>
public sealed record GameProfile
{
    public string Id { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Executable names matched against running processes.
    /// </summary>
    public IReadOnlyList<string> ProcessNames { get; init; } = [];

    public string? PrimaryExePath { get; init; }

    public string? IconPath { get; init; }

    public bool IsEnabled { get; init; }

    /// <summary>
    /// True when the user added the game by hand rather than by a scan.
    /// </summary>
    public bool IsManual { get; init; }

    public GameRoutingMode RoutingMode { get; init; }

    /// <summary>
    /// Server the game is pinned to when RoutingMode is Server.
    /// </summary>
    public string? ServerId { get; init; }
}
