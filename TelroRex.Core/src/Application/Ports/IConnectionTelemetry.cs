/*
 * Reports a connection attempt's outcome to telemetry, asynchronously and with cancellation.
 */
namespace TelroRex.Core.Application.Ports;

public interface IConnectionTelemetry
{
    Task ReportConnectionAttemptAsync(
        ConnectionAttemptOutcome outcome,
        CancellationToken cancellationToken = default);
}
