// Stand-in for valredor-direct: its diagnostic mode (--diagnostic-file=<request.json>).
//
// Requests, as DirectDiagnosticsService writes them:
//   {"command":"probe","id":"..","options":{"targets":[{"host":"..","addresses":["ip"]}],"http":b,"quic":b,
//    "budget_ms":n,"reference_dns":b,"full_scan":b,"attempts":1..3}}
//   {"command":"candidates","id":"..","configuration":{..},"targets":["host"]}
// Replies (one JSON line on stdout after the line "ready"), snake_case like DirectDiagnosticsService.JsonOptions:
//   probe: {"id","score","all_requested_passed","no_usable_targets","report":{"schema":1,"engine_version",
//     "elapsed_ms","coverage":{"total","attempted","passed","skipped"},"targets":[{"host","ip_override_used",
//     "tests":[{"kind","status","elapsed_ms","reason","http_status","handshake_ok","transfer_ok",
//     "addresses_checked","attempts","attempts_passed"}],"reference_dns_used"}]}}
//   Targets come in request order. Each has the tests dns, ip_reachability, tcp, tls, http, quic, plus
//   dns_reference with reference_dns and tls12, tls13 with full_scan. dns is a real lookup (the given
//   addresses, when any, are used for the connects instead; a name under "localhost." is 127.0.0.1,
//   as RFC 6761 asks); ip_reachability connects to every address (at most 4) on port 443, tcp to
//   the first that answers; tls/tls12/tls13 make a TLS handshake there
//   with the host as SNI and send a GET request; http (only with "http") sends a GET request on
//   port 80. Each step waits at most 3 s and within budget_ms. quic and dns_reference are not done by
//   the stand-in: skipped, "protocol_unsupported" (or "disabled" when not asked for).
//   score = passed * 100 / tests asked for; all_requested_passed when every test asked for passed;
//   no_usable_targets when no target's tcp test passed.
//   candidates: {"id","plan":{"candidates":[{"id","configuration"}],"budget_ms","max_trials","pace_ms"}}:
//   "current" is the configuration given; the others are it with every profile's actions replaced by
//   one strategy (split_host, split_balanced, disorder, ip_fragment, fake_tls_split).
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DirectHelper;

public static class Diagnostics
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private const int StepTimeoutMs = 3_000;

    public sealed record Outcome(string Kind, string Status, ulong ElapsedMs, string? Reason, ushort? HttpStatus,
        bool HandshakeOk, bool TransferOk, int AddressesChecked, int Attempts, int AttemptsPassed);

    public sealed record Target(string Host, bool IpOverrideUsed, IReadOnlyList<Outcome> Tests, bool ReferenceDnsUsed);

    public static async Task<int> RunAsync(string requestPath)
    {
        Console.Out.WriteLine("ready");
        string? id = null;
        try
        {
            using var request = JsonDocument.Parse(await File.ReadAllTextAsync(requestPath));
            var root = request.RootElement;
            id = root.GetProperty("id").GetString();
            object reply = root.GetProperty("command").GetString() switch
            {
                "probe" => await ProbeAsync(id, root.GetProperty("options")),
                "candidates" => Candidates(id, root.GetProperty("configuration")),
                var command => throw new InvalidOperationException($"unknown command '{command}'")
            };
            Console.Out.WriteLine(JsonSerializer.Serialize(reply, JsonOptions));
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or
            KeyNotFoundException or InvalidOperationException or ArgumentException or FormatException)
        {
            Console.Error.WriteLine("valredor-direct stand-in: " + error.Message);
            Console.Out.WriteLine(JsonSerializer.Serialize(new { id, error = "invalid_request" }));
            return 1;
        }
    }

    private static async Task<object> ProbeAsync(string? id, JsonElement options)
    {
        var clock = Stopwatch.StartNew();
        var http = options.GetProperty("http").GetBoolean();
        var quic = options.GetProperty("quic").GetBoolean();
        var budget = options.GetProperty("budget_ms").GetInt32();
        var referenceDns = options.GetProperty("reference_dns").GetBoolean();
        var fullScan = options.GetProperty("full_scan").GetBoolean();
        var attempts = options.GetProperty("attempts").GetInt32();
        var probe = new Probe(clock, budget, attempts);
        var targets = new List<Target>();
        foreach (var item in options.GetProperty("targets").EnumerateArray())
        {
            var host = item.GetProperty("host").GetString() ?? throw new ArgumentException("target without host");
            var given = item.GetProperty("addresses").EnumerateArray().Select(a => IPAddress.Parse(a.GetString()!)).ToArray();
            var tests = new List<Outcome>();
            IPAddress[] found = [];
            tests.Add(await probe.RunAsync("dns", async (timeout, step) =>
            {
                // Names under "localhost." are the loopback address, as RFC 6761 asks of resolvers.
                found = host.EndsWith(".localhost", StringComparison.Ordinal) ? [IPAddress.Loopback]
                    : (await Dns.GetHostAddressesAsync(host, timeout)).Take(4).ToArray();
                step.Addresses = found.Length;
                if (found.Length == 0) step.Fail("failed", "no_address");
            }));
            var addresses = given.Length > 0 ? given : found;
            var missing = addresses.Length > 0 ? null : tests[0].Reason is "no_address" or "budget_exhausted" ? tests[0].Reason : "dns_failed";
            tests.Add(await probe.RunAsync("ip_reachability", async (timeout, step) =>
            {
                var reached = 0;
                Exception? last = null;
                foreach (var address in addresses)
                {
                    step.Addresses++;
                    try { using var socket = await ConnectAsync([address], 443, timeout); reached++; }
                    catch (Exception error) when (error is SocketException or OperationCanceledException) { last = error; }
                }
                if (reached == 0) throw last!;
            }, missing));
            tests.Add(await probe.RunAsync("tcp", async (timeout, step) =>
            {
                step.Addresses = addresses.Length;
                using var socket = await ConnectAsync(addresses, 443, timeout);
            }, missing));
            tests.Add(await probe.RunAsync("tls", (timeout, step) => TlsAsync(addresses, host, SslProtocols.None, timeout, step), missing));
            tests.Add(await probe.RunAsync("http", (timeout, step) => HttpAsync(addresses, host, timeout, step), http ? missing : "disabled"));
            tests.Add(Probe.Skipped("quic", quic ? "protocol_unsupported" : "disabled"));
            if (referenceDns) tests.Add(Probe.Skipped("dns_reference", "protocol_unsupported"));
            if (fullScan)
            {
                tests.Add(await probe.RunAsync("tls12", (timeout, step) => TlsAsync(addresses, host, SslProtocols.Tls12, timeout, step), missing));
                tests.Add(await probe.RunAsync("tls13", (timeout, step) => TlsAsync(addresses, host, SslProtocols.Tls13, timeout, step), missing));
            }
            targets.Add(new Target(host, given.Length > 0, tests, false));
        }
        var all = targets.SelectMany(target => target.Tests).ToArray();
        var asked = all.Where(test => test.Reason != "disabled").ToArray();
        var passed = all.Count(test => test.Status == "ok");
        return new
        {
            id,
            score = asked.Length == 0 ? 0 : passed * 100 / asked.Length,
            all_requested_passed = asked.All(test => test.Status == "ok"),
            no_usable_targets = targets.All(target => target.Tests.Single(test => test.Kind == "tcp").Status != "ok"),
            report = new
            {
                schema = 1,
                engine_version = "valredor-direct stand-in 1",
                elapsed_ms = (ulong)clock.ElapsedMilliseconds,
                coverage = new { total = all.Length, attempted = all.Count(test => test.Status != "skipped"), passed, skipped = all.Count(test => test.Status == "skipped") },
                targets
            }
        };
    }

    private static async Task<Socket> ConnectAsync(IPAddress[] addresses, int port, CancellationToken timeout)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try { await socket.ConnectAsync(addresses, port, timeout); return socket; }
        catch { socket.Dispose(); throw; }
    }

    private static async Task TlsAsync(IPAddress[] addresses, string host, SslProtocols protocols, CancellationToken timeout, Step step)
    {
        step.Addresses = addresses.Length;
        using var socket = await ConnectAsync(addresses, 443, timeout);
        var errors = SslPolicyErrors.None;
        await using var tls = new SslStream(new NetworkStream(socket, ownsSocket: false), false, (_, _, _, policy) => { errors = policy; return true; });
        try { await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host, EnabledSslProtocols = protocols }, timeout); }
        catch (Exception error) when (error is AuthenticationException or IOException) { step.Fail("failed", "handshake_failed"); return; }
        step.HandshakeOk = true;
        await GetAsync(tls, host, timeout, step, judgeStatus: false);
        if (errors != SslPolicyErrors.None) step.Fail("failed", "certificate_invalid");
    }

    private static async Task HttpAsync(IPAddress[] addresses, string host, CancellationToken timeout, Step step)
    {
        step.Addresses = addresses.Length;
        using var socket = await ConnectAsync(addresses, 80, timeout);
        await using var stream = new NetworkStream(socket, ownsSocket: false);
        await GetAsync(stream, host, timeout, step, judgeStatus: true);
    }

    /// <summary>Sends a GET request and reads the status line of the answer.</summary>
    private static async Task GetAsync(Stream stream, string host, CancellationToken timeout, Step step, bool judgeStatus)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"GET / HTTP/1.1\r\nHost: {host}\r\nConnection: close\r\n\r\n"), timeout);
        var buffer = new byte[512];
        var length = 0;
        int read;
        while (length < buffer.Length && Array.IndexOf(buffer, (byte)'\n', 0, length) < 0 &&
               (read = await stream.ReadAsync(buffer.AsMemory(length), timeout)) > 0) length += read;
        var line = Encoding.ASCII.GetString(buffer, 0, length).Split('\n')[0].Split(' ');
        if (line.Length < 2 || !line[0].StartsWith("HTTP/", StringComparison.Ordinal) || !ushort.TryParse(line[1], out var status))
        {
            step.Fail("failed", "response_invalid");
            return;
        }
        step.HttpStatus = status;
        step.TransferOk = true;
        if (judgeStatus && status >= 400) step.Fail("failed", "http_status");
    }

    /// <summary>What one attempt of a test met; it passes unless Fail was called or it threw.</summary>
    private sealed class Step
    {
        public string Status = "ok";
        public string? Reason;
        public ushort? HttpStatus;
        public bool HandshakeOk, TransferOk;
        public int Addresses;
        public void Fail(string status, string reason) { Status = status; Reason = reason; }
    }

    /// <summary>Runs each test for the requested attempts within the budget, a step at most 3 s.</summary>
    private sealed class Probe(Stopwatch clock, int budgetMs, int attempts)
    {
        public static Outcome Skipped(string kind, string reason) => new(kind, "skipped", 0, reason, null, false, false, 0, 0, 0);

        public async Task<Outcome> RunAsync(string kind, Func<CancellationToken, Step, Task> test, string? skipReason = null)
        {
            if (skipReason is not null) return Skipped(kind, skipReason);
            Outcome? reported = null;
            var done = 0;
            var passed = 0;
            for (; done < attempts; done++)
            {
                var remaining = budgetMs - (int)clock.ElapsedMilliseconds;
                if (remaining < 50) break;
                var step = new Step();
                var started = Stopwatch.StartNew();
                using (var timeout = new CancellationTokenSource(Math.Min(StepTimeoutMs, remaining)))
                {
                    try { await test(timeout.Token, step); }
                    catch (OperationCanceledException) { step.Fail("timeout", "timeout"); }
                    catch (SocketException error) when (error.SocketErrorCode == SocketError.ConnectionRefused) { step.Fail("refused", "connect_failed"); }
                    catch (SocketException error) when (kind == "dns") { step.Fail("failed", error.SocketErrorCode == SocketError.NoData ? "no_address" : "dns_failed"); }
                    catch (Exception error) when (error is SocketException or IOException) { step.Fail("failed", "connect_failed"); }
                }
                var outcome = new Outcome(kind, step.Status, (ulong)started.ElapsedMilliseconds, step.Reason, step.HttpStatus,
                    step.HandshakeOk, step.TransferOk, Math.Min(step.Addresses, 4), 0, 0);
                if (step.Status == "ok") passed++;
                if (reported is null || reported.Status != "ok") reported = outcome;
            }
            return reported is null
                ? Skipped(kind, "budget_exhausted")
                : reported with { Attempts = done, AttemptsPassed = passed };
        }
    }

    private static object Candidates(string? id, JsonElement configuration)
    {
        if (configuration.ValueKind != JsonValueKind.Object || !configuration.TryGetProperty("profiles", out var profiles) ||
            profiles.ValueKind != JsonValueKind.Array)
            throw new ArgumentException("the configuration has no profiles");
        var split = (string position, bool reverse) => new JsonObject { ["action"] = "split", ["positions"] = new JsonArray(position), ["reverse"] = reverse };
        var strategies = new (string Id, Func<JsonNode[]> Actions)[]
        {
            ("split_host", () => [split("host+1", false)]),
            ("split_balanced", () => [split("midsld", false)]),
            ("disorder", () => [split("host+1", true)]),
            ("ip_fragment", () => [new JsonObject { ["action"] = "ip_fragment", ["ip_fragment"] = 640, ["ip_fragment_second"] = 0 }]),
            ("fake_tls_split", () => [new JsonObject { ["action"] = "fake", ["payload"] = "tls_client_hello" }, split("host+1", false)])
        };
        var candidates = new List<object> { new { id = "current", configuration } };
        foreach (var (name, actions) in strategies)
        {
            var variant = JsonNode.Parse(configuration.GetRawText())!.AsObject();
            foreach (var profile in variant["profiles"]!.AsArray().OfType<JsonObject>())
            {
                profile.Remove("script");
                profile["actions"] = new JsonArray(actions());
            }
            candidates.Add(new { id = name, configuration = variant });
        }
        return new { id, plan = new { candidates, budget_ms = 7_000 * candidates.Count, max_trials = candidates.Count, pace_ms = 1_000 } };
    }
}
