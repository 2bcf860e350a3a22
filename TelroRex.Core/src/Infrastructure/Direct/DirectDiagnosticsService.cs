/*
 * Sends probe and candidate-plan requests to a diagnostic child process and strictly checks the
 * JSON it returns. Both public paths validate the hosts, build an anonymous request tagged with a
 * fresh id, and pass it to RunAsync. RunAsync opens a runtime lease, writes request.json into a
 * per-call folder under the session root, starts the child, waits for it to be ready and for the
 * result matching that id, then stops the child and cleans up. Any reply outside the fixed value
 * sets or ranges becomes a DirectModeException with "diagnostic_failed".
 */
using System.Net;
using System.Text.Json;
using TelroRex.Core.Application.Ports;

namespace TelroRex.Core.Infrastructure.Direct;

public sealed class DirectDiagnosticsService : IDirectDiagnosticsService
{
    /// <summary>
    /// Snake-case naming maps a property such as EngineVersion to engine_version when replies are
    /// deserialized.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// These are the only accepted test kinds, statuses and reasons. Matching is ordinal, so case
    /// must match exactly.
    /// </summary>
    private static readonly HashSet<string> Kinds = new(["dns", "tcp", "http", "tls", "quic", "ip_reachability", "dns_reference", "tls12", "tls13"], StringComparer.Ordinal);
    private static readonly HashSet<string> Statuses = new(["ok", "failed", "timeout", "refused", "skipped"], StringComparer.Ordinal);
    private static readonly HashSet<string> Reasons = new(["dns_failed", "no_address", "private_address", "connect_failed", "certificate_invalid", "handshake_failed", "protocol_unsupported", "response_invalid", "http_status", "timeout", "budget_exhausted", "disabled", "dns_different"], StringComparer.Ordinal);
    private IDirectRuntime runtime;
    private IDirectDiagnosticBackend backend;
    private readonly string _root;

    /// <summary>
    /// With no sessionRoot, per-call request folders go under the local application data folder.
    /// </summary>
    public DirectDiagnosticsService(IDirectRuntime runtime, IDirectDiagnosticBackend backend, string? sessionRoot = null) { this.runtime = runtime; this.backend = backend; _root = sessionRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDor", "direct", "checks"); }

    /// <summary>
    /// Uses default settings: no reference DNS, no IP override, no full scan and one attempt.
    /// </summary>
    public Task<DirectProbeResult> ProbeAsync(IReadOnlyList<string> hosts, bool http, bool quic, int budgetMs = 20_000, CancellationToken cancellationToken = default)
        => ProbeAdvancedAsync(hosts, http, quic, new DirectDiagnosticSettings(false, "", false, 1), budgetMs, cancellationToken);

    public async Task<DirectProbeResult> ProbeAdvancedAsync(IReadOnlyList<string> hosts, bool http, bool quic, DirectDiagnosticSettings settings, int budgetMs = 20_000, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.Attempts is < 1 or > 3) throw new DirectModeException("invalid_diagnostic_request");
        var names = ValidateHosts(hosts);
        var addresses = Array.Empty<string>();
        if (!string.IsNullOrWhiteSpace(settings.IpOverride))
        {
            if (names.Length != 1 || !IPAddress.TryParse(settings.IpOverride.Trim(), out var address)) throw new DirectModeException("invalid_diagnostic_request");
            addresses = [address.ToString()];
        }
        // The budget is limited to between 100 and 30 000 ms.
        if (budgetMs is < 100 or > 30_000) throw new DirectModeException("invalid_diagnostic_request");
        var id = Guid.NewGuid().ToString("N");
        // The child gets 5 s more than the probe budget, so a budget of 20 000 ms times out after
        // 25 000 ms.
        using var document = await RunAsync(new
        {
            command = "probe",
            id,
            options = new
            {
                targets = names.Select(host => new { host, addresses }),
                http,
                quic,
                budget_ms = budgetMs,
                reference_dns = settings.ReferenceDns,
                full_scan = settings.FullScan,
                attempts = settings.Attempts
            }
        }, id, budgetMs + 5_000, cancellationToken).ConfigureAwait(false);
        var result = document.RootElement.Deserialize<DirectProbeResult>(JsonOptions) ?? throw new DirectModeException("diagnostic_failed");
        var report = result.Report;
        // The report must use schema 1 and return exactly one target per requested host.
        if (report is null || report.Schema != 1 || report.EngineVersion is null || report.EngineVersion.Length > 64 || report.Targets is null || report.Targets.Count != names.Length || report.Coverage is null) throw new DirectModeException("diagnostic_failed");
        for (var index = 0; index < names.Length; index++)
        {
            var target = report.Targets[index];
            // Each target must have 6 tests, plus 1 with reference DNS and 2 with a full scan.
            // With both settings on, that makes 9 tests, which matches the size of Kinds.
            var expected = 6 + (settings.ReferenceDns ? 1 : 0) + (settings.FullScan ? 2 : 0);
            // Targets must keep request order. Because the count of distinct kinds must equal the
            // count of tests, no kind may repeat. AttemptsPassed may not exceed Attempts.
            if (target is null || target.Host != names[index] || target.Tests is null || target.Tests.Count != expected || target.Tests.Any(test => test is null) || target.Tests.Select(test => test.Kind).Distinct().Count() != expected || target.Tests.Any(test => !Kinds.Contains(test.Kind) || !Statuses.Contains(test.Status) || test.Reason is not null && !Reasons.Contains(test.Reason) || test.AddressesChecked is < 0 or > 4 || test.Attempts is < 0 or > 3 || test.AttemptsPassed < 0 || test.AttemptsPassed > test.Attempts)) throw new DirectModeException("diagnostic_failed");
        }
        return result;
    }

    public async Task<DirectSearchPlan> BuildPlanAsync(string configuration, IReadOnlyList<string> hosts, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(hosts); ArgumentNullException.ThrowIfNull(configuration);
        var names = ValidateHosts(hosts); var id = Guid.NewGuid().ToString("N");
        // The length check runs before parsing. Malformed JSON throws from JsonDocument.Parse
        // here, outside RunAsync's exception wrapping.
        if (configuration.Length > 262_144) throw new DirectModeException("invalid_configuration");
        // Candidate generation has a fixed 10 s timeout, regardless of any budget.
        using var config = JsonDocument.Parse(configuration); using var document = await RunAsync(new { command = "candidates", id, configuration = config.RootElement, targets = names }, id, 10_000, cancellationToken).ConfigureAwait(false);
        // The reply must contain a "plan" property, or GetProperty throws.
        var root = document.RootElement; var plan = root.GetProperty("plan").Deserialize<DirectSearchPlan>(JsonOptions) ?? throw new DirectModeException("diagnostic_failed");
        // The plan may hold 1 to 6 candidates. Each id must come from the six known names, and
        // each configuration must be a JSON object no longer than the input limit.
        if (plan.Candidates is null || plan.Candidates.Count is < 1 or > 6 || plan.BudgetMs is < 100 or > 45_000 || plan.PaceMs is < 100 or > 2_000 || plan.MaxTrials is < 1 or > 6
            || plan.Candidates.Any(c => c.Id is not ("current" or "split_host" or "split_balanced" or "disorder" or "ip_fragment" or "fake_tls_split") || c.Configuration.ValueKind != JsonValueKind.Object || c.Configuration.GetRawText().Length > 262_144)) throw new DirectModeException("diagnostic_failed");
        return plan;
    }

    private static string[] ValidateHosts(IReadOnlyList<string> hosts)
    {
        if (hosts.Count is < 1 or > 4) throw new DirectModeException("invalid_diagnostic_request");
        // Each input must normalize to exactly one name. After removing duplicates, a shorter
        // array means two inputs named the same host, which is rejected.
        var names = hosts.Select(h => DirectArguments.NormalizeDomains(h, false).Single()).Distinct(StringComparer.Ordinal).ToArray();
        if (names.Length != hosts.Count) throw new DirectModeException("invalid_diagnostic_request");
        return names;
    }

    private async Task<JsonDocument> RunAsync(object request, string id, int timeoutMs, CancellationToken cancellationToken)
    {
        // Each call gets its own random folder, separate from the request id, so concurrent calls
        // do not share request.json.
        var directory = Path.Combine(_root, Guid.NewGuid().ToString("N")); var path = Path.Combine(directory, "request.json");
        // The linked token fires on either caller cancellation or the timeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(timeoutMs);
        IDirectChild? child = null; IDirectRuntimeLease? lease = null;
        try
        {
            lease = await runtime.OpenAsync(timeout.Token).ConfigureAwait(false); Directory.CreateDirectory(directory);
            // Requests larger than 1 MiB are rejected before anything is written.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(request); if (bytes.Length > 1_048_576) throw new DirectModeException("invalid_diagnostic_request");
            await File.WriteAllBytesAsync(path, bytes, timeout.Token).ConfigureAwait(false);
            child = backend.Start(lease.Directory, path, timeout.Token);
            await child.Ready.WaitAsync(timeout.Token).ConfigureAwait(false);
            // Only the result carrying this request's id is awaited.
            var text = await child.WaitForResultAsync(id, timeout.Token).ConfigureAwait(false);
            if (text.Length > 8_388_608) throw new DirectModeException("diagnostic_failed");
            var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 40 });
            // A root "error" property means failure. The document is disposed because it will not
            // be returned.
            if (document.RootElement.TryGetProperty("error", out _)) { document.Dispose(); throw new DirectModeException("diagnostic_failed"); }
            return document;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new DirectModeException("diagnostic_failed"); }
        catch (Exception exception) when (exception is not OperationCanceledException and not DirectModeException) { throw new DirectModeException("diagnostic_failed", exception); }
        finally { try { child?.StopOwnedProcess(); } finally { child?.Dispose(); lease?.Dispose(); } try { File.Delete(path); Directory.Delete(directory, false); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
    }
}
