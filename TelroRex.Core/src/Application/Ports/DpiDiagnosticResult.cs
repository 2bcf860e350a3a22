namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Result of one DPI check run: the verdict, how many targets failed and each probe.
/// </summary>
public sealed record DpiDiagnosticResult(
    DpiDiagnosticVerdict Verdict,
    int FailedTargetCount,
    IReadOnlyList<DpiDiagnosticProbeResult> Probes);

/// <summary>
/// One probed service.
/// </summary>
public sealed record DpiDiagnosticProbeResult(
    string Name,
    bool Success,
    string Detail,
    long ElapsedMilliseconds);
