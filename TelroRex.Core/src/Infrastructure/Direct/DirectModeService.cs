/*
 * Manages a helper process for direct mode as a small state machine published through Snapshot and
 * Changed. Start, reload and stop are serialised by a semaphore. The child reference is also
 * guarded by a lock, because the exit callback runs outside that semaphore. Starting opens a
 * runtime lease first, then LaunchAsync writes the session files, starts the child from the lease
 * directory and waits for its ready signal. Release stops the child before disposing the lease,
 * whether stopping succeeds or not.
 */
using TelroRex.Core.Application.Ports;

namespace TelroRex.Core.Infrastructure.Direct;

/// <summary>
/// Runs direct mode: holds the runtime lease, writes the session files that DirectArguments names,
/// runs the helper through the backend and keeps the snapshot in step with the process. A reload
/// restarts the helper with the new files while the mode stays Running.
/// </summary>
public sealed class DirectModeService : IDirectModeService, IDisposable
{
    /// <summary>
    /// How long LaunchAsync waits for the ready signal before the start or reload fails.
    /// </summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(15);
    private readonly IDirectRuntime _runtime;
    private readonly IDirectBackend _backend;
    private readonly string _session;
    /// <summary>
    /// Serialises StartAsync, ReloadAsync and StopAsync; _sync below only guards _child against the
    /// exit callback.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private IDirectRuntimeLease? _lease;
    private IDirectChild? _child;

    public DirectModeService(IDirectRuntime runtime, IDirectBackend backend, string? sessionDirectory = null)
    {
        _runtime = runtime;
        _backend = backend;
        // Defaults to a fixed folder under the user's local application data.
        _session = sessionDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDor", "direct", "session");
    }

    /// <summary>
    /// Replaced as a whole by Set, so readers see a state and its error code together.
    /// </summary>
    public DirectModeSnapshot Snapshot { get; private set; } = new(DirectModeState.Stopped);
    public DirectOptions? Options { get; private set; }
    /// <summary>
    /// Stopped and Faulted count as inactive.
    /// </summary>
    public bool IsActive => Snapshot.State is DirectModeState.Starting or DirectModeState.Running or DirectModeState.Stopping;
    public event EventHandler? Changed;

    public async Task StartAsync(DirectOptions options, CancellationToken cancellationToken = default)
    {
        // Validation runs before waiting on the gate, so invalid options fail without queueing.
        options = DirectArguments.ValidateOptions(options);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A start while a child exists is refused. After an unexpected exit, OnExited has
            // cleared _child, so a Faulted mode can start again.
            if (_child is not null) throw new DirectModeException("restart_required");
            Set(DirectModeState.Starting);
            try
            {
                _lease = await _runtime.OpenAsync(cancellationToken).ConfigureAwait(false);
                await LaunchAsync(options, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Release();
                // Cancellation by the caller's own token ends in Stopped and is rethrown as is.
                // Any other failure, including the ready timeout, faults the mode.
                if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                {
                    Set(DirectModeState.Stopped);
                    throw;
                }
                Set(DirectModeState.Faulted, "engine_start_failed");
                // A DirectModeException raised inside keeps its own code; any other exception is
                // wrapped as engine_start_failed.
                throw exception as DirectModeException ?? new DirectModeException("engine_start_failed", exception);
            }
            Set(DirectModeState.Running);
        }
        finally { _gate.Release(); }
    }

    public async Task ReloadAsync(DirectOptions options, CancellationToken cancellationToken = default)
    {
        options = DirectArguments.ValidateOptions(options);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reload needs a Running session with its lease. The lease is reused and only the
            // child is replaced.
            if (Snapshot.State != DirectModeState.Running || _lease is null) throw new DirectModeException("restart_required");
            try
            {
                StopChild();
                await LaunchAsync(options, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A failed reload also drops the lease and faults, even when cancelled, because
                // the old child is already stopped.
                Release();
                Set(DirectModeState.Faulted, "reload_failed");
                if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested) throw;
                throw new DirectModeException("reload_failed", exception);
            }
        }
        finally { _gate.Release(); }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With nothing held there is nothing to stop, but Stopped is still published, which
            // also clears a Faulted snapshot.
            if (_child is null && _lease is null)
            {
                Set(DirectModeState.Stopped);
                return;
            }
            Set(DirectModeState.Stopping);
            // An error while releasing faults the mode instead of reaching Stopped.
            try { Release(); }
            catch (Exception exception)
            {
                Set(DirectModeState.Faulted, "engine_stop_failed");
                throw new DirectModeException("engine_stop_failed", exception);
            }
            Set(DirectModeState.Stopped);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Releases without publishing a state change.
    /// </summary>
    public void Dispose() => Release();

    /// <summary>
    /// Writes the session files, starts the helper with DirectArguments' arguments and waits for
    /// its ready signal. A helper that exits later, not stopped by this service, faults the mode.
    /// </summary>
    private async Task LaunchAsync(DirectOptions options, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_session);
        // Each launch rewrites the lists with a trailing newline, replacing the previous session's
        // files; profiles.json is written only in advanced mode.
        await File.WriteAllTextAsync(Path.Combine(_session, "domains.txt"), options.Domains + "\n", cancellationToken).ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(_session, "exclude.txt"), options.ExcludedDomains + "\n", cancellationToken).ConfigureAwait(false);
        if (options.UseAdvancedConfiguration)
            await File.WriteAllTextAsync(Path.Combine(_session, "profiles.json"), options.AdvancedConfiguration, cancellationToken).ConfigureAwait(false);
        // The helper keeps what it learns about hosts in the state file across sessions.
        var state = Path.Combine(_session, "host-records.json");
        // An existing state file is kept so its records survive restarts. It is seeded with an
        // empty JSON object only when a mode that uses it is on.
        if ((options.AutoDetect || options.UseAdvancedConfiguration) && !File.Exists(state))
            await File.WriteAllTextAsync(state, "{}", cancellationToken).ConfigureAwait(false);
        var arguments = DirectArguments.Build(_lease!.Directory, _session, options);
        var child = _backend.Start(_lease.Directory, arguments, cancellationToken);
        // Recorded before the wait, so that Release in the callers' catch blocks stops the child
        // if the wait fails or times out.
        lock (_sync) _child = child;
        // Throws TimeoutException after ReadyTimeout, or cancels with the token.
        await child.Ready.WaitAsync(ReadyTimeout, cancellationToken).ConfigureAwait(false);
        // Options are set only once the helper has become ready.
        Options = options;
        // Attached only after the ready signal; the continuation runs on the thread pool and is
        // not awaited.
        _ = child.Exited.ContinueWith(_ => OnExited(child), TaskScheduler.Default);
    }

    private void OnExited(IDirectChild child)
    {
        lock (_sync)
        {
            // A child this service stopped or replaced was already taken out of _child, so its
            // exit is ignored here and only an unexpected exit faults the mode.
            if (_child != child) return;
            _child = null;
        }
        child.Dispose();
        _lease?.Dispose();
        _lease = null;
        // Faulted with no error code, unlike the start and reload failures.
        Set(DirectModeState.Faulted);
    }

    private void StopChild()
    {
        IDirectChild? child;
        lock (_sync)
        {
            child = _child;
            _child = null;
        }
        // Clearing _child under the lock before stopping turns OnExited for this child into a
        // no-op.
        if (child is null) return;
        // The child is disposed even if stopping it throws.
        try { child.StopOwnedProcess(); }
        finally { child.Dispose(); }
    }

    private void Release()
    {
        try { StopChild(); }
        finally
        {
            // Runs even when stopping the child throws, so the lease and Options are cleared
            // either way.
            _lease?.Dispose();
            _lease = null;
            Options = null;
        }
    }

    private void Set(DirectModeState state, string? errorCode = null)
    {
        Snapshot = new DirectModeSnapshot(state, errorCode);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
