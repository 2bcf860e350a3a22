/*
 * Immutable settings record that starts enabled, with an empty manual server id.
 */
namespace TelroRex.Core.Domain.Entities;

public sealed record KimiRouteSettings
{
    public bool Enabled { get; init; } = true;

    public string ManualServerId { get; init; } = string.Empty;
}
