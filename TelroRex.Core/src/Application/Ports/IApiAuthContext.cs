namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Contract for API authentication context information.
/// Decouples Infrastructure layer from Application layer implementation.
/// </summary>
public interface IApiAuthContext
{
    /// <summary>
    /// Sets the current authentication token for the session.
    /// </summary>
    /// <param name="token">Authentication token string.</param>
    void SetAuthToken(string? token);

    /// <summary>
    /// Gets the current authentication token.
    /// Returns null if no token is available.
    /// </summary>
    string? AuthToken { get; }

    /// <summary>
    /// Raised when authentication token changes.
    /// </summary>
    event EventHandler<AuthTokenChangedEventArgs>? TokenChanged;

    /// <summary>
    /// Raised when the current account session is confirmed revoked or terminally invalid.
    /// </summary>
    event EventHandler<SessionRevokedEventArgs>? AccessRevoked;

    /// <summary>
    /// Best-effort local session cleanup when the access token is confirmed revoked.
    /// </summary>
    void ClearSessionAndNotifyRevoked(SessionRevokeReason reason);
}
