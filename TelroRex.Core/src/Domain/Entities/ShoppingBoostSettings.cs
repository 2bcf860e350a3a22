/*
 * Immutable settings record that starts disabled; both string ids stay null unless set at
 * initialization.
 */
namespace TelroRex.Core.Domain.Entities;

public sealed record ShoppingBoostSettings
{
    public bool Enabled { get; init; }

    public string SelectedLocationId { get; init; }

    public string ManualServerId { get; init; }
}
