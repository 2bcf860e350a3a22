namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Provides the per-network HELLO_SPLIT transport key.
/// </summary>
public interface INetworkKeyProvider
{
    /// <summary>
    /// Auto-enable HELLO_SPLIT. Enabled by default.
    /// </summary>
    bool HelloSplitAutoEnabled => true;

    /// <summary>
    /// Returns the key for the current network; callers should pass a token, because the default
    /// cannot cancel the lookup.
    /// </summary>
    Task<string> GetNetworkKeyAsync(CancellationToken cancellationToken = default);
}
