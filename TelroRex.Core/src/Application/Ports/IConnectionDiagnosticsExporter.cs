namespace TelroRex.Core.Application.Ports;

/// <summary>
/// User-initiated diagnostics export. Implementations must redact secrets and cap
/// parsing/output (no unbounded file reads or Trim normalization).
/// Desktop user-initiated export may accept an explicit destination; mobile export uses
/// an application-private directory.
/// </summary>
public interface IConnectionDiagnosticsExporter
{
    /// <summary>
    /// Returns a string describing the exported artifact.
    /// </summary>
    Task<string> ExportAsync(CancellationToken cancellationToken = default);
}
