/*
 * Defines the result, plan and settings records and the service contract for probing hosts over
 * HTTP or QUIC, plus a Windows backend that starts a helper process. ProbeAdvancedAsync forwards
 * to ProbeAsync unless an implementation overrides it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroRex.Core.Infrastructure.Direct;

public sealed record DirectDiagnosticReport(
    int Schema,
    string EngineVersion,
    ulong ElapsedMs,
    DirectDiagnosticCoverage Coverage,
    IReadOnlyList<DirectDiagnosticTarget> Targets);

public sealed record DirectProbeResult(int Score, bool AllRequestedPassed, bool NoUsableTargets, DirectDiagnosticReport? Report);

public sealed record DirectCandidate(string Id, JsonElement Configuration);

public sealed record DirectSearchPlan(IReadOnlyList<DirectCandidate> Candidates, int BudgetMs, int MaxTrials, int PaceMs);

/// <summary>
/// Defaults give one attempt, no full scan, reference DNS off and an empty IP override.
/// </summary>
public sealed record DirectDiagnosticSettings(
    bool ReferenceDns = false,
    string IpOverride = "",
    bool FullScan = false,
    int Attempts = 1);

public interface IDirectDiagnosticsService
{
    Task<DirectProbeResult> ProbeAsync(IReadOnlyList<string> hosts, bool http, bool quic,
        int budgetMs = 20_000, CancellationToken cancellationToken = default);
    Task<DirectSearchPlan> BuildPlanAsync(string configuration, IReadOnlyList<string> hosts,
        CancellationToken cancellationToken);
    /// <summary>
    /// The default body drops settings, so an implementation that doesn't override it runs an
    /// ordinary probe.
    /// </summary>
    Task<DirectProbeResult> ProbeAdvancedAsync(IReadOnlyList<string> hosts, bool http, bool quic,
        DirectDiagnosticSettings settings, int budgetMs = 20_000, CancellationToken cancellationToken = default)
        => ProbeAsync(hosts, http, quic, budgetMs, cancellationToken);
}

public sealed class WindowsDirectDiagnosticBackend : IDirectDiagnosticBackend
{
    /// <summary>
    /// The helper is resolved inside runtimeDirectory and gets requestPath as its only argument,
    /// prefixed with --diagnostic-file=.
    /// </summary>
    public IDirectChild Start(string runtimeDirectory, string requestPath, CancellationToken cancellationToken)
        => WindowsDirectChild.StartDiagnostic(Path.Combine(runtimeDirectory, DirectRuntime.HelperFileName), new[] { $"--diagnostic-file={requestPath}" }, runtimeDirectory, cancellationToken);
}
