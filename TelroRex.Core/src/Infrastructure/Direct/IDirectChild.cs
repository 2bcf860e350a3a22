namespace TelroRex.Core.Infrastructure.Direct;

/// <summary>
/// A running helper process started by a direct backend.
/// </summary>
public interface IDirectChild : IDisposable
{
    /// <summary>
    /// Completes when the helper is ready; faults when it exits before that.
    /// </summary>
    Task Ready { get; }

    /// <summary>
    /// Completes when the helper process has exited.
    /// </summary>
    Task Exited { get; }

    /// <summary>
    /// Returns the helper's JSON reply to the request with the given id.
    /// </summary>
    Task<string> WaitForResultAsync(string id, CancellationToken cancellationToken);

    /// <summary>
    /// Stops the helper process this child started, if it still runs.
    /// </summary>
    void StopOwnedProcess();
}
