namespace TelroRex.Core.Infrastructure.Direct;

public sealed class WindowsDirectBackend : IDirectBackend
{
    /// <summary>
    /// Starts valredor-direct in its running mode from the runtime directory, which is also its
    /// working directory.
    /// </summary>
    public IDirectChild Start(string runtimeDirectory, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
        => WindowsDirectChild.StartRunning(Path.Combine(runtimeDirectory, DirectRuntime.HelperFileName), arguments, runtimeDirectory, cancellationToken);
}
