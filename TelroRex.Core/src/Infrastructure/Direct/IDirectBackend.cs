/*
 * Starts a child from a runtime directory and argument list, returning its handle.
 */
namespace TelroRex.Core.Infrastructure.Direct;

public interface IDirectBackend
{
    IDirectChild Start(
        string runtimeDirectory,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken);
}
