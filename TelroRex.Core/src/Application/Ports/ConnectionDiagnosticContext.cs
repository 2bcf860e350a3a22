namespace TelroRex.Core.Application.Ports;

/// <summary>
/// The failed connect attempt a diagnostics export belongs to.
/// </summary>
public sealed record ConnectionDiagnosticContext(
    string ConnectAttemptId,
    long Generation,
    string? ErrorMessage = null);
