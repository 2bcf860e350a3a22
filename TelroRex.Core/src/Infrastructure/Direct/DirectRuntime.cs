namespace TelroRex.Core.Infrastructure.Direct;

/// <summary>
/// The helper's files in a runtime directory beside the app. A lease holds the helper open for
/// reading, so it cannot be replaced or removed while it is in use.
/// </summary>
public sealed class DirectRuntime(string directory) : IDirectRuntime
{
    public const string HelperFileName = "valredor-direct.exe";

    /// <summary>
    /// The directory comes from a setting; a relative one is taken from the app's own directory.
    /// </summary>
    public string Directory { get; } = Path.GetFullPath(directory, AppContext.BaseDirectory);

    public Task<IDirectRuntimeLease> OpenAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var helper = Path.Combine(Directory, HelperFileName);
        if (!File.Exists(helper)) throw new FileNotFoundException("The direct helper is missing.", helper);
        return Task.FromResult<IDirectRuntimeLease>(new Lease(Directory, new FileStream(helper, FileMode.Open, FileAccess.Read, FileShare.Read)));
    }

    private sealed class Lease(string directory, FileStream helper) : IDirectRuntimeLease
    {
        public string Directory { get; } = directory;
        public void Dispose() => helper.Dispose();
    }
}
