/*
 * Times a named phase: Start captures a Stopwatch timestamp, and disposing, typically at the end
 * of a using block, logs the elapsed time.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application;

public sealed class PhaseTimer : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _phase;
    private readonly long _startTimestamp;

    private PhaseTimer(ILogger logger, string phase)
    {
        _logger = logger;
        _phase = phase;
        _startTimestamp = Stopwatch.GetTimestamp();
    }

    public static PhaseTimer Start(ILogger logger, string phase) => new(logger, phase);

    public void Dispose()
    {
        // Start does not check its logger, so a null logger makes disposal log nothing.
        if (_logger is null) return;
        var elapsed = Stopwatch.GetElapsedTime(_startTimestamp);
        // The cast truncates fractional milliseconds, so 12.9 ms is logged as 12.
        _logger.LogInformation("connect_phase phase={Phase} elapsed_ms={ElapsedMs}",
            _phase, (long)elapsed.TotalMilliseconds);
    }
}
