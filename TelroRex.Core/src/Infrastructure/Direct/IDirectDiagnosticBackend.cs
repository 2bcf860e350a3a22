/*
 * Starts a child from a runtime directory and a request path rather than arguments.
 */
namespace TelroRex.Core.Infrastructure.Direct;

public interface IDirectDiagnosticBackend
{
    IDirectChild Start(
        string runtimeDirectory,
        string requestPath,
        CancellationToken cancellationToken);
}
