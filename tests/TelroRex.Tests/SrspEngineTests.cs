/*
 * Runs connect and disconnect through ConnectToServerUseCase and SrspSessionManager, using a real
 * daemon process, control pipe and probes. They run against the shared backend fixture and a local
 * HTTP server. The constructor starts an HttpListener on a free port that answers every request
 * with 20,000 bytes. Its URL serves both as the manager's startup probe URL and as the page
 * fetched through the proxy. Each manager gets a pipe name and mixed inbound port from the port it
 * is given, and Dispose closes the listener and deletes the work directory.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Infrastructure.Settings;
using TelroRex.Core.Infrastructure.Srsp;
using TelroRex.Tests.Backend;

namespace TelroRex.Tests;

/// <summary>
/// Connect and disconnect: ConnectToServerUseCase and the SRSP engine with the srsp_client and backend
/// stand-ins on loopback.
/// </summary>
public sealed class SrspEngineTests : IClassFixture<BackendFixture>, IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("telrorex-srsp-").FullName;
    private readonly HttpListener _web = new();
    private readonly string _webUrl;
    private readonly BackendFixture _fixture;

    /// <summary>
    /// The serving loop is started without being awaited. It ends when Dispose closes the listener.
    /// </summary>
    public SrspEngineTests(BackendFixture fixture)
    {
        _fixture = fixture;
        // HttpListener prefixes must end with a slash. The port comes from FreePort.
        _webUrl = $"http://127.0.0.1:{FreePort()}/";
        _web.Prefixes.Add(_webUrl);
        _web.Start();
        _ = ServeAsync();
    }

    /// <summary>
    /// A fixed server for the tests that do not fetch the backend list: the refused-plan test and
    /// the direct daemon start.
    /// </summary>
    private static VpnServerEntity Server { get; } = new()
    {
        Id = "se-1", Name = "Stockholm", Location = "Stockholm", CountryCode = "SE", Endpoint = "127.0.0.1",
        SupportedProtocols = [VpnProtocol.Srsp],
    };

    [Fact]
    public async Task Proxy_mode_with_a_plan_carries_a_request_counts_its_bytes_and_disconnects()
    {
        using var client = await _fixture.SignInAsync();
        // Setting the premium plan lets the use case pass the subscription check.
        _fixture.Backend.SetPlan(client.Email, "premium");
        using var manager = NewManager(_dir, _webUrl, FreePort());
        // Connects to the first server the backend lists.
        var server = (await client.Service.GetAllServersAsync())[0];

        var result = await UseCase(client, manager).ExecuteAsync(server, new ConnectionOptions { IsProxyMode = true });
        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(VpnConnectionState.Connected, manager.CurrentState);

        var before = await manager.GetStatisticsAsync();
        // The HTTP client goes through the manager's mixed listen address, so the 20,000-byte body
        // crosses the session.
        using var web = new HttpClient(new SocketsHttpHandler { Proxy = new SrspStartupProbe.MixedListenProxy(new Uri("http://" + manager.ProxyAddress)) });
        Assert.Equal(20_000, (await web.GetByteArrayAsync(_webUrl)).Length);
        var after = await manager.GetStatisticsAsync();
        // The received count must grow by at least the body size, since headers add to it, and the
        // request makes the sent count grow.
        Assert.True(after.TotalBytesReceived - before.TotalBytesReceived >= 20_000);
        Assert.True(after.TotalBytesSent > before.TotalBytesSent);

        await manager.DisconnectAsync();
        Assert.Equal(VpnConnectionState.Disconnected, manager.CurrentState);
        // Disconnecting clears the proxy address.
        Assert.Null(manager.ProxyAddress);
    }

    [Fact]
    public async Task The_unpaid_account_is_refused_with_the_plan_message()
    {
        // No plan is set, so the account stays unpaid.
        using var client = await _fixture.SignInAsync();
        using var manager = NewManager(_dir, _webUrl, FreePort());

        var result = await UseCase(client, manager).ExecuteAsync(Server, new ConnectionOptions());
        Assert.False(result.IsSuccess);
        // The error text is the subscription's own denied message for VPN connections, and the
        // manager never leaves Disconnected.
        Assert.Equal(client.Subscription.GetFeatureAccessDeniedMessage(FeatureType.VpnConnection), result.ErrorMessage);
        Assert.Equal(VpnConnectionState.Disconnected, manager.CurrentState);
    }

    [Fact]
    public async Task A_daemon_that_exits_at_start_ends_in_error_with_its_stderr()
    {
        // Holding this port makes it unavailable to the daemon, which is given the same port as
        // its mixed inbound port.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        using var manager = NewManager(_dir, _webUrl, ((IPEndPoint)taken.LocalEndpoint).Port);
        string? error = null;
        // Keeps the last non-null error message, so a later state change without one does not
        // erase it.
        manager.StateChanged += (_, e) => error = e.ErrorMessage ?? error;

        // Calls the manager directly with made-up credentials, bypassing the use case and the
        // backend.
        await Assert.ThrowsAsync<SrspDaemonStartException>(() => manager.ConnectAsync(Server, Credentials(), ConnectionMode.Proxy));
        Assert.Equal(VpnConnectionState.Error, manager.CurrentState);
        // The reported error includes the text the daemon wrote about being unable to listen.
        Assert.Contains("cannot listen", error);
    }

    /// <summary>
    /// The subscription object fills both of the first two parameters, and NoGameBoost keeps game
    /// routing out of the connection.
    /// </summary>
    private static ConnectToServerUseCase UseCase(Client client, IVpnConnectionManager manager) => new(
        client.Subscription, client.Subscription, client.Service, new NoGameBoost(), manager, NullLogger<ConnectToServerUseCase>.Instance);

    /// <summary>
    /// Settings is called twice, so the pipe client and the manager each get a separate SrspOptions
    /// with equal values.
    /// </summary>
    private static SrspSessionManager NewManager(string dir, string probeUrl, int port) => new(
        new SrspDaemonProcess(NullLogger<SrspDaemonProcess>.Instance),
        new SrspControlPipeClient(Options.Create(Settings(dir, probeUrl, port))),
        new SrspStartupProbe(),
        new SrspTunReadinessProbe(),
        UserSettingsProvider.Load(dir),
        Options.Create(Settings(dir, probeUrl, port)),
        NullLogger<SrspSessionManager>.Instance);

    /// <summary>
    /// The stand-in's build beside this one: stubs/SrspClient/bin/{configuration}/{tfm}/srsp_client.dll.
    /// </summary>
    private static SrspOptions Settings(string dir, string probeUrl, int port)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Five Parent steps from <root>/tests/TelroRex.Tests/bin/<configuration>/<tfm> lead back
        // to <root>.
        var root = output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // Putting the port in the pipe name gives managers on different ports different pipes.
        return new SrspOptions
        {
            DaemonPath = Path.Combine(root, "stubs", "SrspClient", "bin", output.Parent.Name, output.Name, "srsp_client.dll"),
            PipeName = "telrorex-test-" + port,
            StartupProbeUrl = probeUrl,
            MixedInboundPort = port,
            WorkDirectory = dir,
        };
    }

    /// <summary>
    /// Only the daemon-failure test uses these credentials, and each call gets a fresh UUID.
    /// </summary>
    private static ConnectionCredentials Credentials() => new()
    {
        ExpiresAt = DateTime.UtcNow.AddHours(1),
        Srsp = new SrspCredentials { Host = "127.0.0.1", Port = 8443, Uuid = Guid.NewGuid().ToString(), TransportMode = "standard", MasqueradeDomain = "se-1.edge-nodes.example" },
    };

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port. The listener is disposed on return,
        // so the caller can bind that port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// A local HTTP server that answers every request with 20,000 bytes.
    /// </summary>
    private async Task ServeAsync()
    {
        // Runs until Close stops the listener. GetContextAsync then throws one of the caught
        // exceptions and the loop returns.
        while (_web.IsListening)
        {
            try
            {
                var context = await _web.GetContextAsync();
                context.Response.ContentLength64 = 20_000;
                // A zero-filled body of exactly the declared length.
                await context.Response.OutputStream.WriteAsync(new byte[20_000]);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// No games are boosted in these tests.
    /// </summary>
    private sealed class NoGameBoost : IGameBoostConfigBuilder
    {
        /// <summary>
        /// Completes at once with a null config, a null warning and zero, whatever server,
        /// credentials or token are passed.
        /// </summary>
        public Task<GameBoostBuildResult> BuildAsync(VpnServerEntity mainServer, ConnectionCredentials mainCredentials,
            bool allowDedicatedGameBoostServer = true, CancellationToken cancellationToken = default) =>
            Task.FromResult(new GameBoostBuildResult(null, null, 0));
    }

    public void Dispose()
    {
        // Closing the listener first ends the serving loop before the work directory is deleted.
        _web.Close();
        Directory.Delete(_dir, recursive: true);
    }
}
