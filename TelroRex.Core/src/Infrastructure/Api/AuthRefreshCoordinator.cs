/*
 * Runs one refresh at a time by keeping the running task in a field under a lock. The first caller
 * starts it, and every later caller waits on that same task until it completes and the field is
 * cleared.
 */
using TelroRex.Core.Application.Ports;

namespace TelroRex.Core.Infrastructure.Api;

/// <summary>
/// Runs one token refresh at a time: a caller that asks while one runs shares its result.
/// </summary>
public sealed class AuthRefreshCoordinator : IAuthRefreshCoordinator
{
    private readonly object _lock = new();
    private Task<AuthRefreshExecutionResult>? _running;

    public Task<AuthRefreshExecutionResult> ExecuteAsync(
        Func<CancellationToken, Task<AuthRefreshExecutionResult>> refreshOperation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(refreshOperation);
        lock (_lock)
        {
            _running ??= RunAsync(refreshOperation);
            // Each caller's token cancels only its own wait, never the shared refresh.
            return _running.WaitAsync(cancellationToken);
        }
    }

    private async Task<AuthRefreshExecutionResult> RunAsync(Func<CancellationToken, Task<AuthRefreshExecutionResult>> refreshOperation)
    {
        try
        {
            // Without this yield, an operation that finishes synchronously would clear _running
            // before ??= stores the task, leaving a completed task that later callers would keep
            // reusing.
            await Task.Yield();
            // The operation gets None so that one caller's cancellation cannot abort a refresh
            // others are waiting on.
            return await refreshOperation(CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            lock (_lock)
            {
                _running = null;
            }
        }
    }
}
