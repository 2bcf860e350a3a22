namespace TelroRex.Core.Domain.Entities;

/// <summary>
/// Persistent summary of the current Game Boost runtime state for the client UI and diagnostics.
/// </summary>
public sealed record GameBoostRuntimeState
{
    /// <summary>
    /// Gets a value indicating whether Game Boost is currently enabled by the user.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Gets a value indicating whether Game Boost currently owns at least one active runtime lease.
    /// </summary>
    public bool Applied { get; init; }

    /// <summary>
    /// Gets the currently active main server identifier, when known.
    /// </summary>
    public string? ActiveMainServerId { get; init; }

    /// <summary>
    /// Gets the currently active game server identifier, when known.
    /// </summary>
    public string? ActiveGameServerId { get; init; }

    /// <summary>
    /// Gets the currently tracked process count.
    /// </summary>
    public int ActiveProcessCount { get; init; }

    /// <summary>
    /// Gets the matched published profile identifiers.
    /// </summary>
    public IReadOnlyList<string> ActiveProfileIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the selected direct profile identifiers.
    /// </summary>
    public IReadOnlyList<string> DirectProfileIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the last failure detail, when available.
    /// </summary>
    public string? LastError { get; init; }

    /// <summary>
    /// Gets the last non-fatal warning detail, when available.
    /// </summary>
    public string? LastWarning { get; init; }

    /// <summary>
    /// Gets when the summary was last updated.
    /// </summary>
    public DateTimeOffset? UpdatedAtUtc { get; init; }
}
