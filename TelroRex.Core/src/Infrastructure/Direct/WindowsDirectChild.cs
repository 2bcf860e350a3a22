using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace TelroRex.Core.Infrastructure.Direct;

/// <summary>
/// The valredor-direct helper as a child process. It reads the helper's stdout line by line: the
/// ready signal of the running mode, and the JSON replies that carry a request id.
/// </summary>
public sealed class WindowsDirectChild : IDirectChild
{
    private const string ReadySignal = "ready";
    private readonly Process _process;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _replies = new(StringComparer.Ordinal);

    private WindowsDirectChild(Process process, bool readyOnStart)
    {
        _process = process;
        if (readyOnStart) _ready.TrySetResult();
        Exited = PumpAsync();
    }

    public Task Ready => _ready.Task;
    public Task Exited { get; }

    /// <summary>
    /// Starts the helper for one diagnostic request; it is ready as soon as it runs.
    /// </summary>
    public static WindowsDirectChild StartDiagnostic(string exe, IReadOnlyList<string> args, string workDir, CancellationToken ct)
        => Start(exe, args, workDir, readyOnStart: true, ct);

    /// <summary>
    /// Starts the helper in its running mode; it is ready when it prints the ready signal.
    /// </summary>
    public static WindowsDirectChild StartRunning(string exe, IReadOnlyList<string> args, string workDir, CancellationToken ct)
        => Start(exe, args, workDir, readyOnStart: false, ct);

    private static WindowsDirectChild Start(string exe, IReadOnlyList<string> args, string workDir, bool readyOnStart, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var info = new ProcessStartInfo(exe)
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info) ?? throw new InvalidOperationException("The direct helper did not start.");
        return new WindowsDirectChild(process, readyOnStart);
    }

    public async Task<string> WaitForResultAsync(string id, CancellationToken cancellationToken)
    {
        var reply = Reply(id).Task;
        await Task.WhenAny(reply, Exited).WaitAsync(cancellationToken).ConfigureAwait(false);
        // Exited completes only after stdout has been read to its end, so a reply that has not
        // come by then never will.
        return reply.IsCompleted ? await reply.ConfigureAwait(false)
            : throw new InvalidOperationException("The direct helper exited without a reply.");
    }

    public void StopOwnedProcess()
    {
        if (_process.HasExited) return;
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }

    public void Dispose() => _process.Dispose();

    private TaskCompletionSource<string> Reply(string id)
        => _replies.GetOrAdd(id, _ => new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously));

    private async Task PumpAsync()
    {
        try
        {
            while (await _process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                var text = line.Trim();
                if (text == ReadySignal) _ready.TrySetResult();
                else if (text.StartsWith('{') && ReplyId(text) is { } id) Reply(id).TrySetResult(text);
            }
            await _process.WaitForExitAsync().ConfigureAwait(false);
        }
        finally
        {
            _ready.TrySetException(new InvalidOperationException("The direct helper exited before it was ready."));
        }
    }

    private static string? ReplyId(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
