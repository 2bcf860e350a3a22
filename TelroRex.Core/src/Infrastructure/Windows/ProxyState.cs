namespace TelroRex.Core.Infrastructure.Windows;

/// <summary>
/// Snapshot of the Windows system proxy (Internet Settings) so it can be restored after a session.
/// </summary>
public sealed record ProxyState
{
    public bool Enabled { get; init; }

    /// <summary>
    /// "host:port" of the manual proxy.
    /// </summary>
    public string? Server { get; init; }

    /// <summary>
    /// Bypass list (ProxyOverride).
    /// </summary>
    public string? Override { get; init; }

    public string? AutoConfigUrl { get; init; }
}
