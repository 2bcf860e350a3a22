/*
 * Reports uploaded and downloaded byte counts as traffic telemetry.
 */
namespace TelroRex.Core.Application.Ports;

public interface ITrafficTelemetryReporter
{
    Task ReportTrafficAsync(
        long bytesUp,
        long bytesDown,
        CancellationToken cancellationToken = default);
}
