/*
 * Turns the connection manager's state events and periodic statistics into bindable text for
 * uptime, up and down speed, server endpoint, country flag and ping, and batches estimated traffic
 * volume for a telemetry reporter. A Connected event records the start time and starts two timers:
 * a 1 s timer that redraws uptime from the wall clock, and a 2 s timer that fetches statistics.
 * Any other state stops both timers, starts a forced telemetry flush and resets every display
 * value. Each fetch is serialized by a one-slot semaphore and smoothed by an exponential moving
 * average for display. Each fetch is also converted into byte estimates that pile up in pending
 * counters until a flush at least 30 s after the previous one.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Threading;
using TelroRex.Core.Application.Ports;
using TelroRex.Services;
using TelroRex.Services.Networking;
using TelroRex.Utilities;
using TelroRex.Utilities.Formatters;
using Microsoft.Extensions.Logging;
using SysIOFile = System.IO.File;
using SysIODirectory = System.IO.Directory;

namespace TelroRex.ViewModels;

/// <summary>
/// ViewModel dedicated solely to connection statistics display.
/// </summary>
public sealed class ConnectionStatisticsViewModel : ViewModelBase
{
    private readonly IVpnConnectionManager _connectionManager;
    private readonly IPingService _pingService;
    private readonly ITrafficTelemetryReporter _trafficTelemetryReporter;
    private readonly ILogger<ConnectionStatisticsViewModel> _logger;

    private readonly DispatcherTimer _durationTimer;
    private readonly DispatcherTimer _statsTimer;
    /// <summary>
    /// True while a TCP ping is awaited; RefreshPingAsync returns at once while it is set.
    /// </summary>
    private bool _pingRefreshInFlight;
    private bool _telemetryFlushInFlight;
    /// <summary>
    /// Default means no start time is known: UpdateConnectionDurationTick then treats now as the
    /// start, and UpdateStatisticsAsync may fill it from the statistics' ConnectedAt.
    /// </summary>
    private DateTime _connectedAtUtc;
    /// <summary>
    /// Time of the previous statistics sample, used by AccumulateTrafficTelemetry to turn a
    /// bytes-per-second rate into a byte count.
    /// </summary>
    private DateTimeOffset _lastTrafficSampleAtUtc;
    /// <summary>
    /// Start of the 30 s window that UpdateStatisticsAsync waits out before a non-forced flush.
    /// </summary>
    private DateTimeOffset _lastTrafficFlushAtUtc;
    /// <summary>
    /// Estimated bytes not yet reported; ResetTrafficTelemetryState leaves them alone, so they
    /// survive a disconnect until a flush succeeds.
    /// </summary>
    private long _pendingTrafficBytesUp;
    private long _pendingTrafficBytesDown;
    private string? _serverEndpointDisplay;
    private string? _currentServerCountryFlag;
    private int? _currentPing;

    /// <summary>
    /// Caps parallel <see cref="IVpnConnectionManager.GetStatisticsAsync"/> calls so slow xray/API
    /// cannot pile up and starve the WPF dispatcher and 2s stats timer.
    /// </summary>
    private readonly SemaphoreSlim _statisticsFetchLock = new(1, 1);

    /// <summary>
    /// EMA-smoothed bytes/s for display only. Xray stats deltas use wall-clock sample intervals that
    /// can waver (GC, network polling, timer jitter), which shows up as false speed spikes.
    /// </summary>
    private long _emaBytesSentBps = -1;
    /// <summary>
    /// -1 is the "no sample yet" marker; the next call to SmoothTrafficRatesForDisplay seeds both
    /// averages from the raw values.
    /// </summary>
    private long _emaBytesReceivedBps = -1;

    public ConnectionStatisticsViewModel(
        IVpnConnectionManager connectionManager,
        IPingService pingService,
        ITrafficTelemetryReporter trafficTelemetryReporter,
        ILogger<ConnectionStatisticsViewModel> logger)
    {
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _pingService = pingService ?? throw new ArgumentNullException(nameof(pingService));
        _trafficTelemetryReporter = trafficTelemetryReporter ?? throw new ArgumentNullException(nameof(trafficTelemetryReporter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _connectionManager.StateChanged += OnConnectionStateChanged;

        _durationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _durationTimer.Tick += (s, e) =>
        {
            UpdateConnectionDurationTick();
        };

        _statsTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // Exceptions inside UpdateStatisticsAsync are caught there, so this async lambda never
        // throws into the dispatcher; a tick that finds a fetch still running waits up to 800 ms
        // and then skips.
        _statsTimer.Tick += async (s, e) => await UpdateStatisticsAsync();
    }

    private string _connectionDuration = "00:00:00";

    /// <summary>
    /// Connection uptime as total hours:mm:ss — recalculated on a 1s timer from wall clock (not from xray/stats),
    /// so it keeps advancing even when Xray stats are empty or RPC is slow.
    /// </summary>
    public string ConnectionDuration
    {
        get => _connectionDuration;
        private set => Set(ref _connectionDuration, value);
    }

    private string _dataSent = "0 B/s";
    public string DataSent
    {
        get => _dataSent;
        private set => Set(ref _dataSent, value);
    }

    private string _dataReceived = "0 B/s";
    public string DataReceived
    {
        get => _dataReceived;
        private set => Set(ref _dataReceived, value);
    }

    private string _dataSentValue = "0 B";
    public string DataSentValue
    {
        get => _dataSentValue;
        private set => Set(ref _dataSentValue, value);
    }

    private string _dataSentUnit = "/s";
    public string DataSentUnit
    {
        get => _dataSentUnit;
        private set => Set(ref _dataSentUnit, value);
    }

    private string _dataReceivedValue = "0 B";
    public string DataReceivedValue
    {
        get => _dataReceivedValue;
        private set => Set(ref _dataReceivedValue, value);
    }

    private string _dataReceivedUnit = "/s";
    public string DataReceivedUnit
    {
        get => _dataReceivedUnit;
        private set => Set(ref _dataReceivedUnit, value);
    }

    /// <summary>
    /// Connection target for the main window: the current server's endpoint, trimmed.
    /// </summary>
    public string? ServerEndpointDisplay
    {
        get => _serverEndpointDisplay;
        private set
        {
            // IpDisplay has no field of its own, so its change is raised only when Set reports
            // that the endpoint actually changed.
            if (Set(ref _serverEndpointDisplay, value))
                OnPropertyChanged(nameof(IpDisplay));
        }
    }

    /// <summary>Alias for binding clarity; same as <see cref="ServerEndpointDisplay"/>.</summary>
    public string? IpDisplay => ServerEndpointDisplay;

    /// <summary>
    /// Regional-indicator pair from <see cref="Core.Domain.Entities.VpnServerEntity.CountryCode"/> (ISO 3166-1 alpha-2),
    /// shown next to IP when connected. Null if code missing or invalid.
    /// </summary>
    public string? CurrentServerCountryFlag
    {
        get => _currentServerCountryFlag;
        private set => Set(ref _currentServerCountryFlag, value);
    }

    /// <summary>
    /// Maps a two-letter code to two regional indicator symbols; for "de", 'D' and 'E' become
    /// 0x1F1E6 + 3 and 0x1F1E6 + 4, each a surrogate pair. Null, blank, wrong-length or non-letter
    /// input gives null.
    /// </summary>
    private static string? CountryCodeToFlagEmoji(string? countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Length != 2)
            return null;

        var cc = countryCode.ToUpperInvariant();
        // Checked after upper-casing, so "de" passes while "d1" or letters outside A–Z are
        // rejected.
        if (cc[0] is < 'A' or > 'Z' || cc[1] is < 'A' or > 'Z')
            return null;

        // U+1F1E6 = REGIONAL INDICATOR SYMBOL LETTER A
        const int regionalIndicatorBase = 0x1F1E6;
        return char.ConvertFromUtf32(regionalIndicatorBase + (cc[0] - 'A')) +
               char.ConvertFromUtf32(regionalIndicatorBase + (cc[1] - 'A'));
    }

    public int? CurrentPing
    {
        get => _currentPing;
        private set => Set(ref _currentPing, value);
    }

    private void OnConnectionStateChanged(object? sender, VpnConnectionStateChangedEventArgs e)
    {
        // The work is queued, so by the time it runs CurrentState may already differ from
        // e.NewState; methods that read CurrentState, such as UpdateConnectionDurationTick, follow
        // the live state rather than this event.
        UiDispatcher.BeginInvoke(() =>
        {
            if (e.NewState == VpnConnectionState.Connected)
            {
                // Set before the first tick so uptime starts at 00:00:00; because it is no longer
                // default, the ConnectedAt fallback in UpdateStatisticsAsync is skipped.
                _connectedAtUtc = DateTime.UtcNow;
                UpdateConnectionDurationTick();
                _durationTimer.Start();
                _statsTimer.Start();
                // Reset before the first fetch, so the average seeds from the first sample and
                // elapsed time is measured from the connect moment.
                ResetTrafficTelemetryState();

                UpdateServerDisplay();
                // Shows the server's stored ping at once; RefreshPingAsync then replaces it with
                // one live TCP measurement, the only ping refresh per Connected event.
                CurrentPing = _connectionManager.CurrentServer?.PingMilliseconds;
                _ = RefreshPingAsync();
                // Fetched immediately so speeds appear without waiting for the first 2 s tick.
                _ = UpdateStatisticsAsync();
            }
            else
            {
                _durationTimer.Stop();
                _statsTimer.Stop();
                // Started before the fields below are reset; it snapshots the pending totals
                // before its first await, and a forced flush does not wait for the 30 s window.
                _ = FlushPendingTrafficTelemetryAsync(force: true);

                _connectedAtUtc = default;
                ConnectionDuration = "00:00:00";
                DataSent = "0 B/s";
                DataReceived = "0 B/s";
                DataSentValue = "0 B";
                DataSentUnit = "/s";
                DataReceivedValue = "0 B";
                DataReceivedUnit = "/s";
                ServerEndpointDisplay = null;
                CurrentServerCountryFlag = null;
                CurrentPing = null;
                ResetTrafficTelemetryState();
            }
        });
    }

    private void UpdateServerDisplay()
    {
        var server = _connectionManager.CurrentServer;
        // A blank endpoint becomes null rather than an empty string, which hides the display.
        ServerEndpointDisplay = string.IsNullOrWhiteSpace(server?.Endpoint) ? null : server.Endpoint.Trim();
        CurrentServerCountryFlag = CountryCodeToFlagEmoji(server?.CountryCode);
    }

    private async Task UpdateStatisticsAsync()
    {
        // If the previous fetch still holds the slot after 800 ms, this call returns without
        // entering try, so Release in finally runs only for an acquired slot.
        if (!await _statisticsFetchLock.WaitAsync(TimeSpan.FromMilliseconds(800)).ConfigureAwait(true))
            return;

        try
        {
            var statistics = await _connectionManager.GetStatisticsAsync().ConfigureAwait(true);
            // A disconnect during the await has already reset the display and the EMA, so a late
            // result is dropped instead of writing the last speeds back.
            if (_connectionManager.CurrentState != VpnConnectionState.Connected)
                return;

            // Align timing reference with connected start: Xray duration can lag or mismatch
            // ConnectedAt; the 1s duration timer reads _connectedAtUtc via UpdateConnectionDurationTick.
            if (_connectedAtUtc == default && statistics.ConnectedAt != default)
                _connectedAtUtc = statistics.ConnectedAt;

            // BytesSent and BytesReceived are used as rates in bytes per second here and below,
            // not as running totals.
            AccumulateTrafficTelemetry(statistics);

            // Duration must not depend on this slow/async path; timer also ticks independently.
            UpdateConnectionDurationTick();

            var (up, down) = SmoothTrafficRatesForDisplay(statistics.BytesSent, statistics.BytesReceived);
            var (sentVal, sentUnit) = ByteSizeFormatter.FormatBytesPerSecondSplit(up);
            var (receivedVal, receivedUnit) = ByteSizeFormatter.FormatBytesPerSecondSplit(down);
            DataSent = ByteSizeFormatter.FormatBytesPerSecond(up);
            DataReceived = ByteSizeFormatter.FormatBytesPerSecond(down);
            DataSentValue = sentVal;
            DataSentUnit = sentUnit;
            DataReceivedValue = receivedVal;
            DataReceivedUnit = receivedUnit;

            // Keep endpoint display aligned with real connection target.
            if (_connectionManager.CurrentState == VpnConnectionState.Connected)
                UpdateServerDisplay();

            // The flush is awaited while the semaphore is held, so a slow reporter makes later
            // ticks time out and skip rather than pile up.
            if (_pendingTrafficBytesUp > 0 || _pendingTrafficBytesDown > 0)
            {
                if ((DateTimeOffset.UtcNow - _lastTrafficFlushAtUtc).TotalSeconds >= 30.0)
                    await FlushPendingTrafficTelemetryAsync(force: false).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // On failure the display keeps its previous values until a later fetch succeeds.
            _logger.LogError(ex, "Failed to update statistics");
        }
        finally
        {
            _statisticsFetchLock.Release();
        }
    }

    /// <summary>
    /// Example with alpha 0.35: previous 1000 and raw 2000 give 0.35·2000 + 0.65·1000 = 1350. If
    /// both raw rates are then 0, alpha is 0.12 and 0.88·1350 ≈ 1188. Both directions share the
    /// alpha chosen from either being non-zero.
    /// </summary>
    private (long up, long down) SmoothTrafficRatesForDisplay(long rawUpBps, long rawDownBps)
    {
        // Faster response when traffic picks up; stronger smoothing when reading near zero.
        var alpha = (rawUpBps > 0 || rawDownBps > 0) ? 0.35 : 0.12;

        // The first sample after a reset is returned unsmoothed.
        if (_emaBytesSentBps < 0)
        {
            _emaBytesSentBps = rawUpBps;
            _emaBytesReceivedBps = rawDownBps;
            return (rawUpBps, rawDownBps);
        }

        _emaBytesSentBps = (long)Math.Round(alpha * rawUpBps + (1 - alpha) * _emaBytesSentBps);
        _emaBytesReceivedBps = (long)Math.Round(alpha * rawDownBps + (1 - alpha) * _emaBytesReceivedBps);
        return (_emaBytesSentBps, _emaBytesReceivedBps);
    }

    /// <summary>
    /// Called by the 1 s timer, by the Connected handler and after each fetch; any state other than
    /// Connected shows zero.
    /// </summary>
    private void UpdateConnectionDurationTick()
    {
        if (_connectionManager.CurrentState != VpnConnectionState.Connected)
        {
            ConnectionDuration = "00:00:00";
            return;
        }

        // With no known start, the duration is zero rather than time since the epoch.
        var start = _connectedAtUtc == default ? DateTime.UtcNow : _connectedAtUtc;
        TimeSpan duration = DateTime.UtcNow - start;

        // A start taken from statistics that lies ahead of the local clock would give a negative
        // span; it is clamped to zero.
        if (duration < TimeSpan.Zero)
            duration = TimeSpan.Zero;

        // Whole hours are counted from TotalHours, so a session past 24 h shows e.g. 25:00:00
        // instead of wrapping back to 00.
        ConnectionDuration = $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }

    private async Task RefreshPingAsync()
    {
        if (_pingRefreshInFlight)
            return;

        var server = _connectionManager.CurrentServer;
        if (server == null || string.IsNullOrWhiteSpace(server.Endpoint))
        {
            CurrentPing = null;
            return;
        }

        _pingRefreshInFlight = true;
        try
        {
            // A port of zero or less falls back to 443.
            var port = server.Port > 0 ? server.Port : 443;
            // Short per-probe timeout.
            CurrentPing = await _pingService.TcpPingAsync(server.Endpoint, port, TimeSpan.FromSeconds(2)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to refresh ping to server {Endpoint}", server.Endpoint);
            // A failed probe clears the value instead of leaving a stale ping.
            CurrentPing = null;
        }
        finally
        {
            _pingRefreshInFlight = false;
        }
    }

    private void ResetTrafficTelemetryState()
    {
        _lastTrafficSampleAtUtc = DateTimeOffset.UtcNow;
        _lastTrafficFlushAtUtc = DateTimeOffset.UtcNow;
        _emaBytesSentBps = -1;
        _emaBytesReceivedBps = -1;
    }

    /// <summary>
    /// Example: at 1000 B/s with samples 2 s apart, 2000 bytes are added; after a 60 s gap the span
    /// is capped at 5 s, so 5000 bytes are added.
    /// </summary>
    private void AccumulateTrafficTelemetry(ConnectionStatistics stats)
    {
        if (_connectionManager.CurrentState != VpnConnectionState.Connected)
            return;

        var now = DateTimeOffset.UtcNow;
        var elapsed = now - _lastTrafficSampleAtUtc;
        _lastTrafficSampleAtUtc = now;

        // A zero or negative span, for example after the clock steps back, counts as 1 s.
        if (elapsed <= TimeSpan.Zero)
            elapsed = TimeSpan.FromSeconds(1);

        // Guard against huge sleep/resume gaps causing unrealistic accumulation.
        if (elapsed > TimeSpan.FromSeconds(5))
            elapsed = TimeSpan.FromSeconds(5);

        var upDelta = EstimateTransferredBytes(stats.BytesSent, elapsed);
        var downDelta = EstimateTransferredBytes(stats.BytesReceived, elapsed);

        if (upDelta > 0)
            _pendingTrafficBytesUp += upDelta;
        if (downDelta > 0)
            _pendingTrafficBytesDown += downDelta;
    }

    private async Task FlushPendingTrafficTelemetryAsync(bool force = false)
    {
        if (_telemetryFlushInFlight)
            return;

        // Snapshot taken before the await; the subtraction after it removes only these amounts, so
        // bytes added while the report runs stay pending.
        var bytesUp = _pendingTrafficBytesUp;
        var bytesDown = _pendingTrafficBytesDown;

        if (!force && bytesUp <= 0 && bytesDown <= 0)
            return;

        if (bytesUp <= 0 && bytesDown <= 0)
            return;

        _telemetryFlushInFlight = true;
        try
        {
            await _trafficTelemetryReporter.ReportTrafficAsync(bytesUp, bytesDown).ConfigureAwait(true);

            // On success the flush time advances. If the report throws, the counters and flush
            // time stay unchanged, so the next fetch tick retries.
            _pendingTrafficBytesUp = Math.Max(0, _pendingTrafficBytesUp - bytesUp);
            _pendingTrafficBytesDown = Math.Max(0, _pendingTrafficBytesDown - bytesDown);
            _lastTrafficFlushAtUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to flush traffic telemetry batch");
        }
        finally
        {
            _telemetryFlushInFlight = false;
        }
    }

    /// <summary>
    /// Rounds rate × seconds; 1500 B/s over 2.4 s gives 3600 bytes, and a zero or negative rate
    /// gives 0.
    /// </summary>
    private static long EstimateTransferredBytes(long bytesPerSecond, TimeSpan elapsed)
    {
        if (bytesPerSecond <= 0)
            return 0;

        var estimated = bytesPerSecond * elapsed.TotalSeconds;
        return (long)Math.Max(0, Math.Round(estimated));
    }

}
