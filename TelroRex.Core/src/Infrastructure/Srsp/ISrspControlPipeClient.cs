namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Named-pipe transport for the SRSP control plane.
/// </summary>
public interface ISrspControlPipeClient
{
    /// <summary>
    /// Send one request to the daemon and read back one response.
    /// </summary>
    Task<SrspResponse> SendAsync(SrspRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Maximum time the client will spend waiting for the daemon to surface
    /// the named pipe.
    /// </summary>
    TimeSpan ConnectTimeout { get; }
}
