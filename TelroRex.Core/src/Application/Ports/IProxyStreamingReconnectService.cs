namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Redacted failover coordinator for proxy streaming mode.
/// Recreate-only; no raw TUIC delay styles or epoch splices.
/// </summary>
public interface IProxyStreamingReconnectService
{
    /// <summary>
    /// Request a proxy-safe reconnect when the redacted classifier selects Reconnect.
    /// </summary>
    void RequestReconnectIfNeeded(bool includeTun = false);
}
