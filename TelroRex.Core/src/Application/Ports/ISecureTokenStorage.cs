namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Contract for secure authentication token storage.
/// Defines how access and refresh tokens must be persisted.
/// </summary>
public interface ISecureTokenStorage
{
    /// <summary>
    /// Save an authentication token (legacy shape; clears refresh token).
    /// </summary>
    /// <param name="token">Authentication token to store.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task SaveTokenAsync(string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// Save the full access + refresh session pair after login or refresh.
    /// </summary>
    Task SaveTokensAsync(string accessToken, string? refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Load the stored access token.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Stored access token or null if not found.</returns>
    Task<string?> LoadTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Load the stored refresh token, if any.
    /// </summary>
    Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Clear the access + refresh session pair from storage.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task ClearTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a token (or access+refresh session pair) exists in storage.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True when the session is restorable: access token only, or refresh token.</returns>
    Task<bool> HasSavedTokenAsync(CancellationToken cancellationToken = default);
}
