using System.Text.Json;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Sole place by which an already-collected, redacted and size-capped
/// diagnostic document enters the single user-initiated error report.
/// Implementations must verify generation immediately before pairing.
/// </summary>
public sealed class ConnectionDiagnosticsAttachment
{
    /// <summary>
    /// Null means the generation cannot be verified, so IsCurrent reports false.
    /// </summary>
    private readonly Func<bool>? _generationIsCurrent;

    public ConnectionDiagnosticsAttachment(
        JsonElement? bundle,
        ConnectionDiagnosticsCollectionStatus status,
        string? connectAttemptId = null,
        Func<bool>? generationIsCurrent = null)
    {
        _generationIsCurrent = generationIsCurrent;
        // Clone gives the attachment its own copy, detached from the caller's JsonDocument, so it
        // stays readable after that document is disposed.
        Bundle = bundle?.Clone();
        Status = status;
        ConnectAttemptId = connectAttemptId;
    }

    public JsonElement? Bundle { get; }

    public ConnectionDiagnosticsCollectionStatus Status { get; }

    public string? ConnectAttemptId { get; }

    public bool IsCurrent
    {
        get
        {
            try
            {
                // With no check supplied, the attachment is treated as stale and never as current.
                return _generationIsCurrent?.Invoke() ?? false;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// No bundle, attempt id or generation check, so IsCurrent is always false for these.
    /// </summary>
    public static ConnectionDiagnosticsAttachment Missing(
        ConnectionDiagnosticsCollectionStatus status) =>
        new(null, status);

    /// <summary>
    /// Any value outside the named cases, including an undefined cast, maps to "invalid".
    /// </summary>
    public static string StatusName(ConnectionDiagnosticsCollectionStatus status) => status switch
    {
        ConnectionDiagnosticsCollectionStatus.Collected => "collected",
        ConnectionDiagnosticsCollectionStatus.Unavailable => "unavailable",
        ConnectionDiagnosticsCollectionStatus.Timeout => "timeout",
        ConnectionDiagnosticsCollectionStatus.Unsupported => "unsupported",
        ConnectionDiagnosticsCollectionStatus.TooLarge => "too_large",
        _ => "invalid",
    };
}

public interface IClientErrorReporter
{
    Task ReportConnectionErrorAsync(
        string serverId,
        string message,
        string? diagnosticContext = null,
        CancellationToken cancellationToken = default);

    Task ReportCriticalErrorAsync(
        string message,
        string? stackTrace = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Optional diagnostic-bearing overload. Its default implementation
    /// preserves all existing reporters/test doubles; only real reporters
    /// override it to pair and verify the supplied snapshot exactly once.
    /// </summary>
    Task ReportConnectionErrorWithDiagnosticsAsync(
        string serverId,
        string message,
        string diagnosticContext,
        ConnectionDiagnosticsAttachment attachment,
        CancellationToken cancellationToken = default) =>
        ReportConnectionErrorAsync(
            serverId,
            message,
            diagnosticContext,
            cancellationToken);
}
