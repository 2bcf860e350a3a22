/*
 * Holds the outcome of probing several paths: one summary per path, plus the raw JSON text.
 */
namespace TelroRex.Core.Application.Ports;

public sealed record SrspPathProbeReport(
    IReadOnlyList<SrspPathProbeResult> Paths,
    string RawJson);

public sealed record SrspPathProbeResult(
    string Label,
    int Attempts,
    int Succeeded,
    long? MedianTlsMs,
    long? MedianReadyMs,
    long? BestThroughputKbitS,
    long? StalledAtByte,
    string? FailedStage,
    string? Error)
{
    /// <summary>
    /// True only if Succeeded equals Attempts and no stall byte is set, so 3 of 3 with a stall is
    /// unhealthy, and 0 of 0 is healthy.
    /// </summary>
    public bool IsHealthy => Succeeded == Attempts && StalledAtByte is null;
}
