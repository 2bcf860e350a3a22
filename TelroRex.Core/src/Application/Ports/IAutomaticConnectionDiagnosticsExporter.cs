namespace TelroRex.Core.Application.Ports;

/// <summary>
/// User-initiated export during an active VPN failure. Capped/gzipped final artifact
/// (paste-safe and repository-independent); does not mutate lifecycle state.
/// </summary>
public interface IAutomaticConnectionDiagnosticsExporter
{
    /// <summary>
    /// Returns null when no attachment is produced.
    /// </summary>
    Task<ConnectionDiagnosticsAttachment?> ExportForErrorAsync(ConnectionDiagnosticContext context, CancellationToken cancellationToken = default);
}
