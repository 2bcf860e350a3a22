/*
 * Runs one srsp_client session at a time behind IVpnConnectionManager. ConnectAsync,
 * DisconnectAsync and the daemon-crash handler all hold the single-permit _lifecycle semaphore,
 * and each tears a session down through StopSessionAsync. StopSessionAsync asks the daemon to
 * quit, stops it, restores the captured system proxy and clears the session properties. A connect
 * writes client.toml, starts the daemon, pings the control pipe until it answers, and sends mode
 * and activation. It waits for the TUN interface in TUN mode, applies or clears the system proxy,
 * and sends a startup probe through the mixed inbound port before it publishes Connected.
 * GetStatisticsAsync and network-change rechecks read status over the pipe without the semaphore
 * and update transport health.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelroRex.Core.Application;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Infrastructure.Windows;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Raised when a connection attempt is cancelled.
/// </summary>
public sealed class SrspConnectionCancelledException : OperationCanceledException
{
    /// <summary>
    /// ConnectAsync throws this only when the caller's own token was cancelled; the original
    /// cancellation is kept as the inner exception.
    /// </summary>
    public SrspConnectionCancelledException(Exception? inner = null) : base("Connection cancelled by user.", inner) { }
}

/// <summary>
/// Forwards every call to the static Windows proxy helpers; SrspSessionManager creates one itself
/// on Windows when none is injected.
/// </summary>
internal sealed class WindowsSrspSystemProxy : ISrspSystemProxy
{
    public ProxyState CaptureCurrentState() => WindowsSystemProxy.CaptureCurrentState();
    public void RestoreState(ProxyState state) => WindowsSystemProxy.RestoreState(state);
    public void Apply(ILogger logger, int port, ProxyModePolicy policy, string[] domains,
        bool proxyYouTube, bool proxyTwitch, bool proxySteam = false, bool proxyBattleNet = false)
        => SrspSystemProxyApplicator.Apply(logger, port, policy, domains, proxyYouTube, proxyTwitch, proxySteam, proxyBattleNet);
    public void ClearForTunOnlySession(ILogger logger) => SrspSystemProxyApplicator.ClearForTunOnlySession(logger);
}

/// <summary>
/// The SRSP engine behind <see cref="IVpnConnectionManager"/>: writes client.toml, runs srsp_client,
/// drives it over the control pipe, and applies and restores the system proxy (Windows only).
/// </summary>
public sealed class SrspSessionManager : IVpnConnectionManager, IDisposable
{
    /// <summary>
    /// Per-ping limit inside WaitForControlPipeAsync, so a single hung ping cannot use up the whole
    /// pipe deadline.
    /// </summary>
    private static readonly TimeSpan PingAttemptTimeout = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Upper bound for the quit request in StopSessionAsync; after it the daemon is stopped anyway.
    /// </summary>
    private static readonly TimeSpan QuitTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Limit passed to the startup probe; a timeout not caused by the caller becomes probe_failed.
    /// </summary>
    private static readonly TimeSpan StartupProbeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How long the TUN readiness probe may wait after activation.
    /// </summary>
    private static readonly TimeSpan TunReadyTimeout = TimeSpan.FromSeconds(15);

    private readonly ISrspDaemonProcess _daemon;
    private readonly ISrspControlPipeClient _pipe;
    private readonly ISrspStartupProbe _startupProbe;
    private readonly ISrspTunReadinessProbe _tunProbe;
    private readonly ISrspSystemProxy? _systemProxy;
    private readonly IUserSettingsProvider _settings;
    private readonly SrspOptions _options;
    private readonly ILogger<SrspSessionManager> _logger;
    /// <summary>
    /// A single permit that serializes connect, disconnect and crash handling, so two sessions
    /// never start or stop at once. GetStatisticsAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Guards _lastSample, because GetStatisticsAsync can run from a caller and from the
    /// fire-and-forget network recheck at the same time.
    /// </summary>
    private readonly object _sampleLock = new();

    /// <summary>
    /// System proxy settings captured before this app first changes them. The field is cleared only
    /// after a successful restore.
    /// </summary>
    private ProxyState? _previousProxyState;
    private DateTime _connectedAt;
    /// <summary>
    /// Time and byte totals of the previous statistics read, used to turn totals into per-second
    /// rates.
    /// </summary>
    private (DateTime At, ulong Up, ulong Down) _lastSample;
    private bool _disposed;

    public SrspSessionManager(
        ISrspDaemonProcess daemon,
        ISrspControlPipeClient pipe,
        ISrspStartupProbe startupProbe,
        ISrspTunReadinessProbe tunProbe,
        IUserSettingsProvider settings,
        IOptions<SrspOptions> options,
        ILogger<SrspSessionManager> logger,
        ISrspSystemProxy? systemProxy = null)
    {
        _daemon = daemon ?? throw new ArgumentNullException(nameof(daemon));
        _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
        _startupProbe = startupProbe ?? throw new ArgumentNullException(nameof(startupProbe));
        _tunProbe = tunProbe ?? throw new ArgumentNullException(nameof(tunProbe));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // A null options wrapper and a null Value both throw.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The system proxy exists only on Windows; elsewhere the session runs without it.
        _systemProxy = systemProxy ?? (OperatingSystem.IsWindows() ? new WindowsSrspSystemProxy() : null);
        // The subscription is removed in Dispose; crashes are handled asynchronously through
        // HandleCrashAsync.
        _daemon.Crashed += OnDaemonCrashed;
    }

    /// <summary>
    /// Changed only through ChangeState, which also raises StateChanged.
    /// </summary>
    public VpnConnectionState CurrentState { get; private set; }

    public string? ProxyAddress { get; private set; }

    public VpnServerEntity? CurrentServer { get; private set; }

    public ConnectionOptions? CurrentConnectionOptions { get; private set; }

    public SessionTransportHealth TransportHealth { get; private set; }

    public event EventHandler<VpnConnectionStateChangedEventArgs>? StateChanged;

    public event EventHandler<SessionTransportHealthChangedEventArgs>? TransportHealthChanged;

    public async Task ConnectAsync(
        VpnServerEntity server,
        ConnectionCredentials credentials,
        ConnectionMode connectionMode = ConnectionMode.Vpn,
        string[]? proxyDomains = null,
        ProxyModePolicy proxyModePolicy = ProxyModePolicy.ProxyAll,
        bool proxyYouTube = true,
        bool proxyTwitch = false,
        ConnectionOptions? connectionOptions = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(credentials);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Cancellation while waiting for the semaphore throws a plain OperationCanceledException
        // and leaves the state untouched, unlike cancellation during the start itself.
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A connect over a live session (e.g. Game Boost's apply) restarts it with the new settings.
            if (CurrentState != VpnConnectionState.Disconnected)
                await StopSessionAsync().ConfigureAwait(false);

            // Connecting is published after any earlier session has been torn down, so listeners
            // never see it while the old daemon still runs.
            ChangeState(VpnConnectionState.Connecting);
            try
            {
                await StartSessionAsync(server, credentials, connectionMode, proxyDomains, proxyModePolicy,
                    proxyYouTube, proxyTwitch, connectionOptions, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure during start, including cancellation, tears down whatever was
                // started and restores the system proxy before the state is reported.
                await StopSessionAsync().ConfigureAwait(false);
                // Only cancellation of the caller's token counts as a user cancel. An
                // OperationCanceledException from an internal timeout falls through to Error and
                // is rethrown unchanged.
                if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
                {
                    ChangeState(VpnConnectionState.Disconnected);
                    throw new SrspConnectionCancelledException(ex);
                }

                _logger.LogError(ex, "SRSP connect to {ServerId} failed", server.Id);
                ChangeState(VpnConnectionState.Error, ex.Message);
                throw;
            }
        }
        finally
        {
            // Released in finally, so a failed or cancelled connect never leaves the semaphore
            // held.
            _lifecycle.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Disconnecting an idle manager does nothing and raises no events. From Error it still
            // passes through Disconnecting to Disconnected.
            if (CurrentState == VpnConnectionState.Disconnected)
                return;
            ChangeState(VpnConnectionState.Disconnecting);
            await StopSessionAsync().ConfigureAwait(false);
            ChangeState(VpnConnectionState.Disconnected);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Totals come from the daemon's transport counters; the rates are the change since the last call.
    /// </summary>
    public async Task<ConnectionStatistics> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        // No daemon call unless Connected. Since the semaphore is not taken, the session may still
        // stop while the status request is in flight, and the request can then fail.
        if (CurrentState != VpnConnectionState.Connected)
            return new ConnectionStatistics();

        var response = await _pipe.SendAsync(new SrspRequestStatus(), cancellationToken).ConfigureAwait(false);
        // A reply that is not a status report, or one with no report, throws with the reply's kind
        // in the message.
        var report = (response as SrspResponseStatus)?.Report
            ?? throw new InvalidOperationException($"srsp_client answered status with '{response.Kind}'.");
        // Health is updated before the rates are computed, so even callers that ignore the
        // statistics refresh TransportHealth.
        UpdateTransportHealth(report);

        var now = DateTime.UtcNow;
        var counters = report.TransportCounters;
        long sentRate, receivedRate;
        lock (_sampleLock)
        {
            // The 1 ms floor avoids dividing by zero when two reads land on the same clock tick.
            // For example, BytesUp going from 1,000,000 to 1,500,000 over 10 s gives 50,000 bytes
            // per second, and a counter that goes down gives 0.
            var seconds = Math.Max((now - _lastSample.At).TotalSeconds, 0.001);
            sentRate = (long)(Math.Max(0d, (double)counters.BytesUp - _lastSample.Up) / seconds);
            receivedRate = (long)(Math.Max(0d, (double)counters.BytesDown - _lastSample.Down) / seconds);
            _lastSample = (now, counters.BytesUp, counters.BytesDown);
        }

        return new ConnectionStatistics
        {
            BytesSent = sentRate,
            BytesReceived = receivedRate,
            TotalBytesSent = (long)counters.BytesUp,
            TotalBytesReceived = (long)counters.BytesDown,
            Duration = now - _connectedAt,
            ServerName = CurrentServer?.Name,
            ConnectedAt = _connectedAt,
        };
    }

    /// <summary>
    /// Re-reads the daemon's status so transport health reflects the new network.
    /// </summary>
    public void NotifyNetworkEnvironmentChanged(NetworkEnvironmentChangeKind kind = NetworkEnvironmentChangeKind.Unknown)
    {
        _logger.LogInformation("Network environment changed: {Kind}", kind);
        // Fire and forget: RecheckAfterNetworkChangeAsync catches its own failures, so the
        // discarded task does not fault.
        if (CurrentState == VpnConnectionState.Connected)
            _ = RecheckAfterNetworkChangeAsync();
    }

    /// <summary>
    /// Does not take the semaphore or send quit. It unsubscribes, restores the proxy and disposes
    /// the daemon, and a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _daemon.Crashed -= OnDaemonCrashed;
        RestoreSystemProxy();
        _daemon.Dispose();
    }

    private async Task StartSessionAsync(
        VpnServerEntity server,
        ConnectionCredentials credentials,
        ConnectionMode connectionMode,
        string[]? proxyDomains,
        ProxyModePolicy proxyModePolicy,
        bool proxyYouTube,
        bool proxyTwitch,
        ConnectionOptions? connectionOptions,
        CancellationToken cancellationToken)
    {
        // Every mode other than Proxy runs as TUN.
        var tunnelMode = connectionMode == ConnectionMode.Proxy ? SrspTunnelMode.Proxy : SrspTunnelMode.Tun;
        var port = _options.MixedInboundPort;
        var inputs = new SrspTomlInputs
        {
            Server = server,
            Credentials = credentials,
            ConnectionMode = connectionMode,
            ProxyModePolicy = proxyModePolicy,
            ProxyDomains = proxyDomains,
            ProxyYouTube = proxyYouTube,
            ProxyTwitch = proxyTwitch,
            ProxySteam = _settings.ProxySteam,
            ProxyBattleNet = _settings.ProxyBattleNet,
            GameBoost = connectionOptions?.GameBoost,
            SmartModeRemoteConfig = _settings.SmartModeRemoteConfig,
            MixedInboundPort = port,
            SessionRotation = _settings.SessionRotation,
            StableConnection = _settings.StableConnection,
            AdblockEnabled = _settings.AdblockEnabled,
            DnsShieldEnabled = _settings.DnsShieldEnabled,
        };
        // Only TUN sessions get a DNS listen address in the config.
        if (tunnelMode == SrspTunnelMode.Tun)
            inputs = inputs with { DnsListenAddress = SrspDnsEndpoint.Select().ToString() };

        var configPath = Path.Combine(_options.WorkDirectory, "client.toml");
        // The file must exist before the daemon starts, because only its path is passed in the
        // start request.
        SrspTomlWriter.WriteToFile(inputs, configPath);
        using (PhaseTimer.Start(_logger, "srsp_daemon_start"))
        {
            // The phase timer covers both process start and the first pong, so it measures time
            // until the daemon can be controlled.
            await _daemon.StartAsync(new SrspDaemonStartRequest(_options.DaemonPath, configPath, _options.PipeName), cancellationToken).ConfigureAwait(false);
            await WaitForControlPipeAsync(cancellationToken).ConfigureAwait(false);
        }

        // Mode is sent before activation. Any reply other than Ok throws control_refused, and
        // ConnectAsync then stops the daemon.
        await ExpectOkAsync(new SrspRequestSetMode(tunnelMode), cancellationToken).ConfigureAwait(false);
        await ExpectOkAsync(new SrspRequestSetActive(true), cancellationToken).ConfigureAwait(false);
        // TUN readiness is checked only after activation; a false result aborts the connect with
        // tun_not_ready.
        if (tunnelMode == SrspTunnelMode.Tun
            && !await _tunProbe.IsReadyAsync(new SrspTunReadinessRequest(inputs.TunInterfaceName, inputs.TunAddress, TunReadyTimeout), cancellationToken).ConfigureAwait(false))
        {
            throw new SrspDaemonStartException("tun_not_ready", $"The TUN interface {inputs.TunInterfaceName} did not come up.");
        }

        if (_systemProxy is not null)
        {
            // ??= keeps an earlier capture that was never restored because a restore threw, so the
            // settings put back later are the ones from before this app changed them.
            _previousProxyState ??= _systemProxy.CaptureCurrentState();
            // Proxy mode points the system proxy at the local mixed inbound port; TUN mode clears
            // it instead.
            if (tunnelMode == SrspTunnelMode.Proxy)
                _systemProxy.Apply(_logger, port, proxyModePolicy, proxyDomains ?? [], proxyYouTube, proxyTwitch, _settings.ProxySteam, _settings.ProxyBattleNet);
            else
                _systemProxy.ClearForTunOnlySession(_logger);
        }

        using (PhaseTimer.Start(_logger, "srsp_startup_probe"))
        {
            try
            {
                // The probe goes through the mixed inbound port, so a pass shows that the daemon
                // actually carries traffic, not just that it answers on its pipe.
                var probe = await _startupProbe.ProbeAsync(new SrspStartupProbeRequest(port, new Uri(_options.StartupProbeUrl), StartupProbeTimeout), cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("SRSP startup probe {Url} answered {StatusCode}", probe.Url, (int)probe.StatusCode);
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                throw new SrspDaemonStartException("probe_failed", $"srsp_client started but carried no traffic: {ex.Message}", ex);
            }
        }

        // Session properties are set only after every step has succeeded, so a failed connect
        // leaves them as StopSessionAsync cleared them.
        CurrentServer = server;
        // Without explicit options, they are built from the connect arguments.
        CurrentConnectionOptions = connectionOptions ?? new ConnectionOptions
        {
            IsProxyMode = tunnelMode == SrspTunnelMode.Proxy,
            ProxyDomains = proxyDomains,
            ProxyModePolicy = proxyModePolicy,
            ProxyYouTube = proxyYouTube,
            ProxyTwitch = proxyTwitch,
        };
        // A proxy address exists only in proxy mode; TUN sessions expose none.
        ProxyAddress = tunnelMode == SrspTunnelMode.Proxy ? $"{SrspListenAddress.LoopbackHostForWindowsClients}:{port}" : null;
        _connectedAt = DateTime.UtcNow;
        // Resetting the sample to zero totals makes the first rate the average since connecting.
        lock (_sampleLock)
            _lastSample = (_connectedAt, 0, 0);
        // Reset to Healthy here; SetTransportHealth raises an event only if the value changes.
        SetTransportHealth(SessionTransportHealth.Healthy, SessionTransportHealthReason.Unknown);
        // Connected is published last, so handlers already see the server, options and proxy
        // address.
        ChangeState(VpnConnectionState.Connected);
    }

    /// <summary>
    /// Pings until the daemon answers; a daemon that exits first fails with what it wrote on stderr.
    /// </summary>
    private async Task WaitForControlPipeAsync(CancellationToken cancellationToken)
    {
        // The overall deadline comes from the pipe client's own connect timeout.
        var deadline = DateTime.UtcNow + _pipe.ConnectTimeout;
        while (true)
        {
            // Checked on every pass, so a daemon that dies at start fails at once with its recent
            // stderr instead of waiting out the deadline.
            if (!_daemon.IsRunning)
            {
                await _daemon.StopAsync(cancellationToken).ConfigureAwait(false);
                throw new SrspDaemonStartException("daemon_exited",
                    "srsp_client exited at start: " + string.Join(Environment.NewLine, _daemon.RecentStderr));
            }

            // Each ping gets its own linked token capped at 500 ms, while caller cancellation
            // still flows through.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attempt.CancelAfter(PingAttemptTimeout);
            try
            {
                if (await _pipe.SendAsync(new SrspRequestPing(), attempt.Token).ConfigureAwait(false) is SrspResponsePong)
                    return;
            }
            catch (Exception ex) when ((ex is OperationCanceledException or IOException or TimeoutException) && !cancellationToken.IsCancellationRequested)
            {
                // The pipe is not up yet.
            }

            // The deadline is tested after each attempt, so at least one ping is always sent. A
            // pass takes roughly up to 600 ms (500 ms ping plus 100 ms pause), so the last ping
            // can end up to 500 ms past the deadline.
            if (DateTime.UtcNow >= deadline)
                throw new SrspDaemonStartException("pipe_timeout", $"srsp_client did not answer on its control pipe within {_pipe.ConnectTimeout.TotalSeconds:0} s.");
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ExpectOkAsync(SrspRequest request, CancellationToken cancellationToken)
    {
        var response = await _pipe.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any reply other than Ok fails; an error reply's message is shown, otherwise the reply
        // kind.
        if (response is not SrspResponseOk)
            throw new SrspDaemonStartException("control_refused",
                $"srsp_client refused '{request.Kind}': {(response as SrspResponseErr)?.Message ?? response.Kind}");
    }

    /// <summary>
    /// Asks the daemon to quit, stops it, and puts the system proxy back. State is left to the caller.
    /// </summary>
    private async Task StopSessionAsync()
    {
        // Quit is tried only on a running daemon and is capped at QuitTimeout. Its failure is only
        // logged, because StopAsync follows regardless.
        if (_daemon.IsRunning)
        {
            try
            {
                using var quit = new CancellationTokenSource(QuitTimeout);
                await _pipe.SendAsync(new SrspRequestQuit(), quit.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "srsp_client did not take quit; stopping it");
            }
        }

        try
        {
            // Stop failures are logged rather than rethrown, so the proxy restore and property
            // reset still run on every teardown path.
            await _daemon.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not stop srsp_client");
        }

        RestoreSystemProxy();
        CurrentServer = null;
        CurrentConnectionOptions = null;
        ProxyAddress = null;
    }

    private void RestoreSystemProxy()
    {
        if (_systemProxy is null)
            return;
        try
        {
            // With nothing captured, the restore is skipped and only the cleanup in finally runs.
            if (_previousProxyState is not null)
                _systemProxy.RestoreState(_previousProxyState);
            // Kept when the restore throws, so the next stop tries again.
            _previousProxyState = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not restore system proxy");
        }
        finally
        {
            // Runs ValreDorEmergencySessionPersistence.Clear on Windows whether or not the restore
            // threw.
            if (OperatingSystem.IsWindows())
                ValreDorEmergencySessionPersistence.Clear();
        }
    }

    /// <summary>
    /// Event handler that starts crash handling without awaiting it, so the daemon's event is not
    /// blocked.
    /// </summary>
    private void OnDaemonCrashed(object? sender, SrspDaemonExitedEventArgs e) => _ = HandleCrashAsync(e.ExitCode);

    private async Task HandleCrashAsync(int exitCode)
    {
        // Waits without a token, so a crash is handled only after any in-progress connect or
        // disconnect has finished.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // A daemon that dies while connecting is reported by the connect itself.
            if (CurrentState != VpnConnectionState.Connected)
                return;
            // The message carries the exit code and the daemon's recent stderr; it is logged and
            // passed along with the Error state.
            var message = $"srsp_client exited with code {exitCode}: {string.Join(Environment.NewLine, _daemon.RecentStderr)}";
            _logger.LogError("{Message}", message);
            // The session is torn down, including the proxy restore, before Error is published.
            await StopSessionAsync().ConfigureAwait(false);
            ChangeState(VpnConnectionState.Error, message);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task RecheckAfterNetworkChangeAsync()
    {
        try
        {
            // Called only for its side effect: a successful status read updates transport health,
            // and the statistics are discarded.
            await GetStatisticsAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "srsp_client status failed after a network change");
            // A failed status read after a network change marks the transport Suspect instead of
            // throwing from the fire-and-forget task.
            SetTransportHealth(SessionTransportHealth.Suspect, SessionTransportHealthReason.RecentNetworkChangeKeepaliveFailures);
        }
    }

    private void UpdateTransportHealth(SrspStatusReport report)
    {
        if (!string.IsNullOrWhiteSpace(report.GameBoostWarning))
            _logger.LogWarning("srsp_client Game Boost warning: {Warning}", report.GameBoostWarning);
        // When no upstream matches the active id, active is null and health reads as Healthy.
        var active = report.Upstreams.FirstOrDefault(u => u.Id == report.ActiveUpstreamId);
        if (!string.IsNullOrWhiteSpace(active?.LastError))
            SetTransportHealth(SessionTransportHealth.Suspect, SessionTransportHealthReason.SrspUpstreamCircuitBreaker);
        else
            SetTransportHealth(SessionTransportHealth.Healthy, SessionTransportHealthReason.Unknown);
    }

    private void SetTransportHealth(SessionTransportHealth health, SessionTransportHealthReason reason)
    {
        // Only a change of health raises the event. For example, Suspect for the circuit breaker
        // followed by Suspect after a network change raises nothing, and the new reason is not
        // reported.
        if (TransportHealth == health)
            return;
        TransportHealth = health;
        TransportHealthChanged?.Invoke(this, new SessionTransportHealthChangedEventArgs(health, reason));
    }

    private void ChangeState(VpnConnectionState state, string? errorMessage = null)
    {
        // Unlike SetTransportHealth, this raises StateChanged even when the state is unchanged.
        CurrentState = state;
        StateChanged?.Invoke(this, new VpnConnectionStateChangedEventArgs(state, errorMessage));
    }
}
