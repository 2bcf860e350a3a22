/*
 * Opens, asynchronously, a disposable lease that exposes a directory path.
 */
namespace TelroRex.Core.Infrastructure.Direct;

public interface IDirectRuntime
{
    Task<IDirectRuntimeLease> OpenAsync(CancellationToken cancellationToken);
}

public interface IDirectRuntimeLease : IDisposable
{
    string Directory { get; }
}
