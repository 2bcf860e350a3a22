/*
 * Wraps connection operations in optional telemetry spans. Each public method opens a span on the
 * given attempt through TryBegin, runs the operation, then closes the span once with an outcome
 * chosen from how the operation ended. Results and exceptions pass through unchanged, and the
 * outcome only labels the span. The non-generic overload adapts its delegate to the generic one,
 * so both share the same classification.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Descriptive lifecycle observer. Every call is best-effort at the edges: a
/// failure to begin or complete a metric span never changes operation control
/// flow, while an exception from the operation is only recorded and re-thrown.
/// </summary>
public static class ConnectionPlatformObservation
{
    public static async Task ObserveAsync(
        IConnectionPlatformAttempt attempt,
        ConnectionPlatformStage stage,
        int? launch,
        Func<Task> operation,
        CancellationToken cancellationToken = default)
    {
        // The check runs before delegating, so a null operation throws here before any span is
        // begun.
        ArgumentNullException.ThrowIfNull(operation);

        await ObserveAsync(
            attempt,
            stage,
            launch,
            async () =>
            {
                await operation().ConfigureAwait(false);
                return true;
            },
            cancellationToken).ConfigureAwait(false);
    }

    public static async Task<T> ObserveAsync<T>(
        IConnectionPlatformAttempt attempt,
        ConnectionPlatformStage stage,
        int? launch,
        Func<Task<T>> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        var span = TryBegin(attempt, stage, launch);

        try
        {
            var result = await operation().ConfigureAwait(false);
            TryComplete(span, ConnectionPlatformOutcome.Succeeded);
            return result;
        }
        catch (TimeoutException)
        {
            TryComplete(span, ConnectionPlatformOutcome.TimedOut);
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            TryComplete(span, ConnectionPlatformOutcome.TimedOut);
            throw;
        }
        catch (OperationCanceledException)
        {
            TryComplete(span, ConnectionPlatformOutcome.Cancelled);
            throw;
        }
        catch
        {
            TryComplete(span, ConnectionPlatformOutcome.Failed);
            throw;
        }
    }

    public static async Task<bool> ObserveReadinessAsync(
        IConnectionPlatformAttempt attempt,
        ConnectionPlatformStage stage,
        int? launch,
        Func<Task<bool>> operation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        var span = TryBegin(attempt, stage, launch);

        try
        {
            var ready = await operation().ConfigureAwait(false);
            // A false readiness result is recorded as Failed but returned normally rather than
            // thrown, so the caller decides what not-ready means.
            TryComplete(span, ready
                ? ConnectionPlatformOutcome.Succeeded
                : ConnectionPlatformOutcome.Failed);
            return ready;
        }
        catch (TimeoutException)
        {
            TryComplete(span, ConnectionPlatformOutcome.TimedOut);
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            TryComplete(span, ConnectionPlatformOutcome.TimedOut);
            throw;
        }
        catch (OperationCanceledException)
        {
            TryComplete(span, ConnectionPlatformOutcome.Cancelled);
            throw;
        }
        catch
        {
            TryComplete(span, ConnectionPlatformOutcome.Failed);
            throw;
        }
    }

    public static void NotApplicable(
        IConnectionPlatformAttempt attempt,
        ConnectionPlatformStage stage,
        int? launch)
    {
        // Opens a span and closes it at once, so a skipped stage still appears with outcome
        // NotApplicable.
        TryComplete(
            TryBegin(attempt, stage, launch),
            ConnectionPlatformOutcome.NotApplicable);
    }

    private static IConnectionPlatformSpan? TryBegin(
        IConnectionPlatformAttempt? attempt,
        ConnectionPlatformStage stage,
        int? launch)
    {
        try
        {
            // With no attempt the null-conditional call yields a null span, and the catch turns a
            // throwing BeginSpan into the same null. Either way the later TryComplete does
            // nothing.
            return attempt?.BeginSpan(stage, launch);
        }
        catch
        {
            return null;
        }
    }

    private static void TryComplete(
        IConnectionPlatformSpan? span,
        ConnectionPlatformOutcome outcome)
    {
        try
        {
            span?.Complete(outcome);
        }
        catch
        {
            // Telemetry completion must never alter operation control flow.
        }
    }
}
