namespace TelroRex.Core.Application.Ports;

/// <summary>
/// One connect attempt as reported to telemetry; Stage and ErrorClass come from
/// <see cref="ConnectionTelemetryClassifier"/> when it failed.
/// </summary>
public sealed record ConnectionAttemptOutcome(
    string ServerId,
    bool Success,
    long ElapsedMilliseconds,
    string? Stage = null,
    string? ErrorClass = null);
