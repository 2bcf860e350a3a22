using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Result of a VPN connection request.
/// </summary>
public sealed record ConnectionResult
{
    /// <summary>
    /// Indicates whether the connection request succeeded.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Indicates whether the user cancelled the connection request.
    /// </summary>
    public bool IsCancelled { get; init; }

    /// <summary>
    /// Error message when the connection request failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// The server that was selected to connect to.
    /// </summary>
    public VpnServerEntity? Server { get; init; }

    /// <summary>
    /// The credentials for connecting to the server.
    /// </summary>
    public ConnectionCredentials? Credentials { get; init; }

    /// <summary>
    /// The assessed health of the connection. Always <see cref="ConnectionHealth.None"/> on failure.
    /// </summary>
    public ConnectionHealth ConnectionHealth { get; init; }

    /// <summary>
    /// Why the backend refused the connect; null when it did not refuse.
    /// </summary>
    public ConnectionDeniedCode? DeniedCode { get; init; }

    /// <summary>
    /// Creates a successful connection result.
    /// </summary>
    public static ConnectionResult Success(
        VpnServerEntity server,
        ConnectionCredentials credentials,
        ConnectionHealth health = ConnectionHealth.None) => new()
        {
            IsSuccess = true,
            Server = server,
            Credentials = credentials,
            ConnectionHealth = health
        };

    /// <summary>
    /// Creates a failed connection result.
    /// </summary>
    public static ConnectionResult Failure(string errorMessage) => new()
    {
        IsSuccess = false,
        ErrorMessage = errorMessage,
        ConnectionHealth = ConnectionHealth.None
    };

}
