namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Wraps the process of the bundled daemon.
/// </summary>
public interface ISrspDaemonProcess : IDisposable
{
    /// <summary>
    /// Start the daemon.
    /// </summary>
    Task StartAsync(SrspDaemonStartRequest request, CancellationToken cancellationToken = default);

    /// <summary>Stop the daemon.</summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports whether the daemon process is running now, which may change without a call to
    /// StopAsync if the daemon crashes.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>Raised when the daemon exits unexpectedly.</summary>
    event EventHandler<SrspDaemonExitedEventArgs>? Crashed;

    /// <summary>
    /// Recent lines the daemon wrote on stderr.
    /// </summary>
    IReadOnlyCollection<string> RecentStderr { get; }

    /// <summary>
    /// Recent lines the daemon wrote on stdout.
    /// </summary>
    IReadOnlyCollection<string> RecentStdout { get; }
}
