/*
 * Event data naming the next server, auto-heal mode, reason and remaining fallback chain; its
 * strings and chain default to empty, not null.
 */
namespace TelroRex.Core.Application.Ports;

public sealed class AutoHealFallbackSwitchEventArgs : EventArgs
{
    public string NextServerId { get; init; } = string.Empty;
    public AutoHealMode Mode { get; init; }
    public string Reason { get; init; } = string.Empty;
    public IReadOnlyList<string> RemainingFallbackChain { get; init; } = Array.Empty<string>();
}
