/*
 * Declares a cancellable DPI diagnostic run and an enum of three verdicts for its findings.
 */
namespace TelroRex.Core.Application.Ports;

public enum DpiDiagnosticVerdict
{
    NoFilteringDetected,
    PossibleFiltering,
    NetworkUnavailable,
}

public interface IDpiDiagnosticService
{
    Task<DpiDiagnosticResult> RunAsync(CancellationToken cancellationToken = default);
}
