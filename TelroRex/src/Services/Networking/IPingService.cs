namespace TelroRex.Services.Networking;

/// <summary>
/// Measures the round trip to a server as the time a TCP connection takes to open.
/// </summary>
public interface IPingService
{
    /// <summary>
    /// Returns the connect time in milliseconds, or null when the host does not answer within
    /// <paramref name="timeout"/> or refuses the connection.
    /// </summary>
    Task<int?> TcpPingAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken = default);
}
