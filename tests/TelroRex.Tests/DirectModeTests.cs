/*
 * Runs direct mode and its diagnostics end to end. Each test builds a DirectRuntime pointing at a
 * helper directory, then drives DirectModeService or DirectDiagnosticsService against it. It then
 * checks the resulting snapshot, the Changed events, the session files or the probe report. Every
 * test instance owns one temporary directory, which holds the session folder or a scratch runtime,
 * and Dispose deletes it recursively. The helper build is found by walking up from the test output
 * directory to the solution file and reusing the output's configuration and framework folder
 * names.
 */
using System.Net;
using System.Net.Sockets;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Infrastructure.Direct;

namespace TelroRex.Tests;

/// <summary>
/// Direct mode and its checks through the real runtime, backends and child processes, with the
/// valredor-direct stand-in (stubs/DirectHelper) as the helper.
/// </summary>
public sealed class DirectModeTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own directory and no
    /// session files carry over between tests.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("direct-tests").FullName;

    /// <summary>
    /// Deleting recursively removes the session folder and any scratch runtime the test created
    /// inside it.
    /// </summary>
    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>
    /// The stand-in as the solution build leaves it, in the configuration the tests were built in.
    /// </summary>
    private static DirectRuntime HelperRuntime()
    {
        // Trimming the trailing separator keeps Name from being empty. After trimming, output.Name
        // is the framework folder and output.Parent.Name is the configuration, and the returned
        // path reuses both.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "TelroRex.slnx"))) root = root.Parent!;
        // For example, an output of <root>/…/bin/Debug/<tfm> gives a helper directory of
        // <root>/stubs/DirectHelper/bin/Debug/<tfm>.
        return new DirectRuntime(Path.Combine(root.FullName, "stubs", "DirectHelper", "bin", output.Parent!.Name, output.Name));
    }

    /// <summary>
    /// The session lives under _temp/session, the folder whose domains.txt the start-and-reload
    /// test reads back.
    /// </summary>
    private DirectModeService Service(DirectRuntime runtime) =>
        new(runtime, new WindowsDirectBackend(), Path.Combine(_temp, "session"));

    [Fact]
    public async Task A_check_reports_each_host_in_request_order_with_what_the_helper_met()
    {
        // The helper connects on port 443: a listener there that closes each connection at once
        // answers TCP but fails the TLS handshake. The second name resolves nowhere.
        using var listener = new TcpListener(IPAddress.Loopback, 443);
        listener.Start();
        // Runs in the background for the whole test. Once the listener is disposed, the pending
        // accept throws and this task ends.
        _ = Task.Run(async () => { while (true) (await listener.AcceptSocketAsync()).Dispose(); });
        var diagnostics = new DirectDiagnosticsService(HelperRuntime(), new WindowsDirectDiagnosticBackend(), _temp);

        // With http: false the report marks the http check skipped with reason disabled, as the
        // assertions below expect.
        var result = await diagnostics.ProbeAsync(["up.localhost", "nothing.invalid"], http: false, quic: false, 10_000);

        Assert.Equal(["up.localhost", "nothing.invalid"], result.Report!.Targets.Select(target => target.Host));
        // Finds the single test of one kind for one target and renders it as "status reason". A
        // passing test with an empty or null reason therefore reads "ok " with a trailing space.
        string Met(int target, string kind)
        {
            var test = result.Report.Targets[target].Tests.Single(test => test.Kind == kind);
            return $"{test.Status} {test.Reason}";
        }
        Assert.Equal(("ok ", "ok ", "failed handshake_failed", "skipped disabled"),
            (Met(0, "dns"), Met(0, "tcp"), Met(0, "tls"), Met(0, "http")));
        // Only the prefix is checked, so any DNS failure reason satisfies it.
        Assert.StartsWith("failed ", Met(1, "dns"));
        // A failed DNS lookup makes the next step skip with reason dns_failed rather than fail on
        // its own.
        Assert.Equal("skipped dns_failed", Met(1, "tcp"));
        // One target failed, yet the first target resolved and connected, so the result still
        // reports usable targets.
        Assert.False(result.AllRequestedPassed);
        Assert.False(result.NoUsableTargets);
    }

    [Fact]
    public async Task Direct_mode_starts_runs_reloads_and_stops()
    {
        using var service = Service(HelperRuntime());
        var states = new List<DirectModeState>();
        // Records the state at each Changed event, building the transition sequence compared at
        // the end of the test.
        service.Changed += (_, _) => states.Add(service.Snapshot.State);

        await service.StartAsync(new DirectOptions { Profile = DirectProfile.Gentle });
        Assert.Equal(DirectModeState.Running, service.Snapshot.State);
        Assert.True(service.IsActive);
        // The Gentle profile with no Domains set writes a default list whose first line is
        // discord.com.
        Assert.Equal("discord.com", File.ReadLines(Path.Combine(_temp, "session", "domains.txt")).First());

        var reloaded = new DirectOptions { Profile = DirectProfile.Compatibility, Domains = "example.org" };
        await service.ReloadAsync(reloaded);
        Assert.Equal(DirectModeState.Running, service.Snapshot.State);
        // The service keeps the validated form of the options, so the comparison is against
        // ValidateOptions' output rather than the object passed in.
        Assert.Equal(DirectArguments.ValidateOptions(reloaded), service.Options);
        // Reload rewrites domains.txt with one domain per line, ending in a newline.
        Assert.Equal("example.org\n", File.ReadAllText(Path.Combine(_temp, "session", "domains.txt")));

        await service.StopAsync();
        Assert.False(service.IsActive);
        // Reload adds no entry to this list, so it raises no Changed event while staying Running.
        Assert.Equal([DirectModeState.Starting, DirectModeState.Running, DirectModeState.Stopping, DirectModeState.Stopped], states);
    }

    [Fact]
    public async Task A_bad_domain_list_is_refused_and_nothing_starts()
    {
        using var service = Service(HelperRuntime());
        // The second line is not a valid host name, so StartAsync refuses the whole list before
        // any helper starts.
        var start = await Assert.ThrowsAsync<DirectModeException>(() =>
            service.StartAsync(new DirectOptions { Domains = "youtube.com\nnot a domain" }));
        var check = await Assert.ThrowsAsync<DirectModeException>(() =>
            new DirectDiagnosticsService(HelperRuntime(), new WindowsDirectDiagnosticBackend(), _temp).ProbeAsync(["youtube.com", "-bad-.com"], true, false));
        Assert.Equal(("invalid_domains", "invalid_domains"), (start.Code, check.Code));
        // A refused start leaves the service in Stopped, not Faulted.
        Assert.Equal(DirectModeState.Stopped, service.Snapshot.State);
    }

    [Fact]
    public async Task A_helper_that_exits_at_start_ends_faulted()
    {
        // A helper in its own runtime directory that exits at once, before any ready signal.
        var runtime = Directory.CreateDirectory(Path.Combine(_temp, "runtime")).FullName;
        var helper = Path.Combine(runtime, DirectRuntime.HelperFileName);
        // The script exits with status 3 at once, so the helper never signals readiness.
        File.WriteAllText(helper, "#!/bin/sh\nexit 3\n");
        // Without the user execute bit, the script could not be started as a process.
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var service = Service(new DirectRuntime(runtime));

        var error = await Assert.ThrowsAsync<DirectModeException>(() => service.StartAsync(new DirectOptions()));
        Assert.Equal("engine_start_failed", error.Code);
        // The faulted snapshot carries the same code that the exception reported.
        Assert.Equal(new DirectModeSnapshot(DirectModeState.Faulted, "engine_start_failed"), service.Snapshot);
        Assert.False(service.IsActive);
    }
}
