/*
 * Runs three network diagnostics for the Network section of the Settings window: a DPI filtering
 * check, a path check against the stored VPN servers, and an export of connection diagnostics to a
 * JSON file. Each run follows the same steps. It sets a running flag whose setter refreshes the
 * command's can-execute state, resets earlier output, awaits a service, and then fills observable
 * probe lines and a localized summary. The path check and the export depend on optional services,
 * and their commands stay disabled when those services are not supplied.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Repositories;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels.Settings;

/// <summary>
/// ViewModel for Network section of Settings window.
/// </summary>
public sealed class NetworkSettingsViewModel : ViewModelBase
{
    private readonly IDpiDiagnosticService _dpiDiagnosticService;
    private readonly ISrspPathProbeService _pathProbeService;
    private readonly IVpnServerRepository _serverRepository;
    private readonly ILogger<NetworkSettingsViewModel> _logger;
    private readonly IConnectionDiagnosticsExporter _connectionDiagnosticsExporter;
    private string? _connectionDiagnosticsSummary;

    public NetworkSettingsViewModel(
        IDpiDiagnosticService dpiDiagnosticService,
        ILogger<NetworkSettingsViewModel> logger,
        ISrspPathProbeService? pathProbeService = null,
        IVpnServerRepository? serverRepository = null,
        IConnectionDiagnosticsExporter? connectionDiagnosticsExporter = null)
    {
        _dpiDiagnosticService = dpiDiagnosticService
            ?? throw new ArgumentNullException(nameof(dpiDiagnosticService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // These optional services may be null despite the null-forgiving operator. The command
        // predicates and the path-check guard test them before any use.
        _pathProbeService = pathProbeService!;
        _serverRepository = serverRepository!;
        _connectionDiagnosticsExporter = connectionDiagnosticsExporter!;

        ExportConnectionDiagnosticsCommand = new AsyncRelayCommand(
            ExecuteExportConnectionDiagnosticsAsync,
            () => _connectionDiagnosticsExporter is not null);

        // The predicate reads IsDpiDiagnosticRunning, and that setter calls
        // NotifyCanExecuteChanged, so the button is disabled for the length of a run.
        RunDpiDiagnosticCommand = new AsyncRelayCommand(
            ExecuteRunDpiDiagnosticAsync,
            () => !IsDpiDiagnosticRunning);

        RunPathCheckCommand = new AsyncRelayCommand(
            ExecuteRunPathCheckAsync,
            () => !IsPathCheckRunning && _pathProbeService is not null && _serverRepository is not null);

        // Copies an empty string when no report exists. It is enabled only while
        // HasPathCheckReport is true, whose changes are raised by hand wherever _pathCheckReport
        // is written.
        CopyPathCheckReportCommand = new RelayCommand(
            () => System.Windows.Clipboard.SetText(_pathCheckReport ?? string.Empty),
            () => HasPathCheckReport);
    }

    public IAsyncRelayCommand RunPathCheckCommand { get; }

    public IAsyncRelayCommand ExportConnectionDiagnosticsCommand { get; }

    public string? ConnectionDiagnosticsSummary
    {
        get => _connectionDiagnosticsSummary;
        private set => Set(ref _connectionDiagnosticsSummary, value);
    }

    private async Task ExecuteExportConnectionDiagnosticsAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "srsp-diagnostics.json",
            DefaultExt = ".json",
            Filter = "JSON (*.json)|*.json",
        };

        // ShowDialog returns a nullable bool, so both cancel (false) and null leave without
        // touching the current summary.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Clears the previous summary so an old message is not shown while the export runs.
        ConnectionDiagnosticsSummary = null;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the bound summary property and
            // the dialog's file name need.
            var json = await _connectionDiagnosticsExporter!
                .ExportAsync().ConfigureAwait(true);
            await File.WriteAllTextAsync(dialog.FileName, json).ConfigureAwait(true);

            using var document = System.Text.Json.JsonDocument.Parse(json);
            // retainedOnly is false when the root has no "collection" property. If "collection"
            // exists without "retained_only", GetProperty throws, and control reaches the catch
            // below after the file has already been written.
            var retainedOnly = document.RootElement.TryGetProperty("collection", out var collection)
                && collection.GetProperty("retained_only").GetBoolean();
            ConnectionDiagnosticsSummary = GetString(retainedOnly
                ? "Settings.ConnectionDiagnosticsSavedFromCache"
                : "Settings.ConnectionDiagnosticsSaved");
        }
        catch (Exception)
        {
            // Every failure in export, write or parse gives the same localized message. Only fixed
            // text is logged, not the exception.
            _logger.LogDebug("Redacted connection diagnostics export unavailable.");
            ConnectionDiagnosticsSummary = GetString("Settings.ConnectionDiagnosticsUnavailable");
        }
    }

    public IRelayCommand CopyPathCheckReportCommand { get; }

    public ObservableCollection<DpiDiagnosticProbeLineViewModel> PathCheckLines => _pathCheckLines;

    public bool IsPathCheckRunning
    {
        get => _isPathCheckRunning;
        private set
        {
            if (Set(ref _isPathCheckRunning, value))
            {
                RunPathCheckCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string? PathCheckSummary
    {
        get => _pathCheckSummary;
        private set => Set(ref _pathCheckSummary, value);
    }

    /// <summary>
    /// This is computed from _pathCheckReport, so it raises no change on its own. Each writer of
    /// that field must call OnPropertyChanged and notify the copy command.
    /// </summary>
    public bool HasPathCheckReport => !string.IsNullOrEmpty(_pathCheckReport);

    private async Task ExecuteRunPathCheckAsync()
    {
        // Repeats the command predicate so that a direct call returns with no effect when either
        // service is missing.
        if (_pathProbeService is null || _serverRepository is null)
        {
            return;
        }

        try
        {
            // Resets the flag, the report, the lines and the summary before the first await, so
            // stale results never sit beside the new "running" text.
            IsPathCheckRunning = true;
            _pathCheckReport = null;
            OnPropertyChanged(nameof(HasPathCheckReport));
            CopyPathCheckReportCommand.NotifyCanExecuteChanged();
            _pathCheckLines.Clear();
            PathCheckSummary = GetString("Settings.PathCheckRunning");

            // These awaits keep the default context capture, so the collection updates below run
            // on the UI thread.
            var servers = await _serverRepository.GetAllServersAsync();
            var report = await _pathProbeService.RunAsync(servers);

            foreach (var path in report.Paths)
            {
                // A healthy path shows the OK text. An unhealthy path with StalledAtByte set and
                // no FailedStage shows the stall point in kilobytes; for example, 204800 bytes
                // shows 200. Every other unhealthy case formats FailedStage into the stage-failed
                // text.
                var statusText = !path.IsHealthy
                    ? path.StalledAtByte is { } stalledAt && path.FailedStage is null
                        ? string.Format(GetString("Settings.PathCheckStalled"), stalledAt / 1024)
                        : string.Format(GetString("Settings.PathCheckStageFailed"), path.FailedStage)
                    : GetString("Settings.PathCheckOk");

                // The error alone is shown only when a stage failed and no attempt succeeded.
                // Otherwise the line shows median timings and throughput, with "-" for any null
                // value, plus successes over attempts, such as "3/5".
                var detail = path.FailedStage is not null && path.Succeeded == 0
                    ? $"({path.Error})"
                    : $"(TLS {path.MedianTlsMs?.ToString() ?? "-"} ms, READY {path.MedianReadyMs?.ToString() ?? "-"} ms, {path.BestThroughputKbitS?.ToString() ?? "-"} kbit/s, {path.Succeeded}/{path.Attempts})";

                // The icon letter is the label's first character in upper case, or "?" for an
                // empty label. Path lines carry no icon URI.
                _pathCheckLines.Add(new DpiDiagnosticProbeLineViewModel(
                    path.Label,
                    path.Label.Length > 0 ? char.ToUpperInvariant(path.Label[0]).ToString() : "?",
                    statusText,
                    detail,
                    path.IsHealthy,
                    string.Empty));
            }

            // The raw JSON is stored only after every line is built, so the copy command is
            // enabled only for a completed report.
            _pathCheckReport = report.RawJson;
            OnPropertyChanged(nameof(HasPathCheckReport));
            CopyPathCheckReportCommand.NotifyCanExecuteChanged();

            // The summary is formatted with the total and unhealthy counts; for example, four
            // paths with one unhealthy give 4 and 1.
            PathCheckSummary = string.Format(
                GetString("Settings.PathCheckDone"),
                report.Paths.Count,
                report.Paths.Count(p => !p.IsHealthy));
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("Disconnect", StringComparison.Ordinal))
        {
            // Reached only for an InvalidOperationException whose message starts with "Disconnect"
            // under an ordinal, case-sensitive comparison. It shows a prompt to disconnect first
            // and logs nothing.
            PathCheckSummary = GetString("Settings.PathCheckDisconnectFirst");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Path check failed");
            // Lines added before the failure remain, and _pathCheckReport stays null because it is
            // set only after the loop.
            PathCheckSummary = string.Format(GetString("Settings.PathCheckFailed"), ex.Message);
        }
        finally
        {
            // Runs in every case, which re-enables the command through the property setter.
            IsPathCheckRunning = false;
        }
    }

    public IAsyncRelayCommand RunDpiDiagnosticCommand { get; }

    public ObservableCollection<DpiDiagnosticProbeLineViewModel> DpiDiagnosticProbeLines => _dpiDiagnosticProbeLines;

    public bool HasDpiDiagnosticProbeLines => _dpiDiagnosticProbeLines.Count > 0;

    public bool IsDpiDiagnosticRunning
    {
        get => _isDpiDiagnosticRunning;
        private set
        {
            if (Set(ref _isDpiDiagnosticRunning, value))
            {
                RunDpiDiagnosticCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string? DpiDiagnosticSummary
    {
        get => _dpiDiagnosticSummary;
        private set => Set(ref _dpiDiagnosticSummary, value);
    }

    /// <summary>
    /// Text shown while the check is running.
    /// </summary>
    public string? DpiDiagnosticLoadingMessage
    {
        get => _dpiDiagnosticLoadingMessage;
        private set => Set(ref _dpiDiagnosticLoadingMessage, value);
    }

    /// <summary>
    /// Success holds only for NoFilteringDetected, and failure only for PossibleFiltering or
    /// NetworkUnavailable. A null verdict, as during a run, makes both false.
    /// </summary>
    public bool DpiDiagnosticIsSuccess => _lastDpiVerdict == DpiDiagnosticVerdict.NoFilteringDetected;

    public bool DpiDiagnosticIsFailure =>
        _lastDpiVerdict is DpiDiagnosticVerdict.PossibleFiltering or DpiDiagnosticVerdict.NetworkUnavailable;

    private void SetDpiVerdict(DpiDiagnosticVerdict? verdict)
    {
        // Raises the two derived flags only when the verdict actually changes.
        if (_lastDpiVerdict == verdict)
        {
            return;
        }

        _lastDpiVerdict = verdict;
        OnPropertyChanged(nameof(DpiDiagnosticIsSuccess));
        OnPropertyChanged(nameof(DpiDiagnosticIsFailure));
    }

    private void ClearProbeLines()
    {
        _dpiDiagnosticProbeLines.Clear();
        // HasDpiDiagnosticProbeLines is computed from the count, so every clear or refill must
        // raise it by hand.
        OnPropertyChanged(nameof(HasDpiDiagnosticProbeLines));
    }

    private void SetProbeLines(IEnumerable<DpiDiagnosticProbeResult> probes)
    {
        _dpiDiagnosticProbeLines.Clear();
        foreach (var probe in probes)
        {
            // Unknown probe names map to the generic localized key and to a null icon.
            var serviceName = GetString(MapProbeServiceKey(probe.Name));
            var statusText = probe.Success
                ? GetString("Settings.DpiProbeStatusOk")
                : GetString("Settings.DpiProbeStatusFail");

            // The letter comes from the localized name with leading whitespace trimmed. A blank
            // name gets "?".
            var iconLetter = string.IsNullOrWhiteSpace(serviceName)
                ? "?"
                : char.ToUpperInvariant(serviceName.TrimStart()[0]).ToString();

            _dpiDiagnosticProbeLines.Add(new DpiDiagnosticProbeLineViewModel(
                serviceName,
                iconLetter,
                statusText,
                $"({probe.Detail}, {probe.ElapsedMilliseconds} ms)",
                probe.Success,
                MapProbeIconUri(probe.Name)));
        }

        OnPropertyChanged(nameof(HasDpiDiagnosticProbeLines));
    }

    private static readonly string[] LoadingMessageKeys =
    [
        "Settings.DpiCheckAnalyzing",
        "Settings.DpiCheckChecking",
        "Settings.DpiCheckPreparingResult",
    ];

    /// <summary>
    /// Only the first two values are compared; a progress value below 0.5 selects message 0, and
    /// below 0.9 selects message 1.
    /// </summary>
    private static readonly double[] LoadingPhaseThresholds = [0.5, 0.9, 1.0];

    private async Task<DpiDiagnosticResult> RunDiagnosticWithLoadingAsync()
    {
        // The service task is started before polling, and the loop checks it every 100 ms without
        // blocking the UI.
        var diagnosticTask = _dpiDiagnosticService.RunAsync();
        var phaseIndex = 0;
        DpiDiagnosticLoadingMessage = GetString(LoadingMessageKeys[0]);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        while (!diagnosticTask.IsCompleted)
        {
            await Task.Delay(100).ConfigureAwait(true);

            var elapsedMs = stopwatch.Elapsed.TotalMilliseconds;
            // The estimate is 6000 ms until elapsed time passes 4800 ms, and 1.25 times the
            // elapsed time after that. For example, 2000 ms gives 0.33 (phase 0), 3000 ms gives
            // 0.5 (phase 1), and 7000 ms gives 7000/8750 = 0.8. Progress therefore never exceeds
            // 0.8, and the message stays on phase 1 until completion.
            var estimatedTotalMs = Math.Max(6000, elapsedMs * 1.25);
            var progress = elapsedMs / estimatedTotalMs;
            var targetPhase = progress < LoadingPhaseThresholds[0]
                ? 0
                : progress < LoadingPhaseThresholds[1]
                    ? 1
                    : 2;

            if (targetPhase != phaseIndex)
            {
                phaseIndex = targetPhase;
                DpiDiagnosticLoadingMessage = GetString(LoadingMessageKeys[phaseIndex]);
            }
        }

        // Awaiting the finished task rethrows any failure, which skips the final message and goes
        // to the caller's catch.
        var result = await diagnosticTask.ConfigureAwait(true);

        // Switches to the "preparing result" message once the task is done, because polling never
        // selects that phase itself.
        if (phaseIndex < 2)
        {
            DpiDiagnosticLoadingMessage = GetString(LoadingMessageKeys[2]);
        }

        return result;
    }

    private async Task ExecuteRunDpiDiagnosticAsync()
    {
        try
        {
            IsDpiDiagnosticRunning = true;
            // Clears the verdict to null so neither success nor failure styling shows during the
            // run.
            SetDpiVerdict(null);
            DpiDiagnosticSummary = null;
            ClearProbeLines();

            var result = await RunDiagnosticWithLoadingAsync().ConfigureAwait(true);

            SetDpiVerdict(result.Verdict);
            // Only PossibleFiltering reports a count, taken from FailedTargetCount.
            // NoFilteringDetected and any other verdict get the clean text.
            DpiDiagnosticSummary = result.Verdict switch
            {
                DpiDiagnosticVerdict.PossibleFiltering =>
                    string.Format(GetString("Settings.DpiCheckPossibleFiltering"), result.FailedTargetCount),
                DpiDiagnosticVerdict.NetworkUnavailable =>
                    GetString("Settings.DpiCheckNetworkUnavailable"),
                _ => GetString("Settings.DpiCheckClean"),
            };
            SetProbeLines(result.Probes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DPI diagnostic failed");
            // An exception is shown as NetworkUnavailable so that failure styling appears with the
            // error message.
            SetDpiVerdict(DpiDiagnosticVerdict.NetworkUnavailable);
            DpiDiagnosticSummary = string.Format(GetString("Settings.DpiCheckFailed"), ex.Message);
            ClearProbeLines();
        }
        finally
        {
            // Clears the loading text on every outcome before the command is re-enabled.
            DpiDiagnosticLoadingMessage = null;
            IsDpiDiagnosticRunning = false;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and any other name falls back to the unknown key.
    /// </summary>
    private static string MapProbeServiceKey(string probeName) => probeName switch
    {
        "Google 204" => "Settings.DpiProbeGoogle",
        "Cloudflare 204" => "Settings.DpiProbeCloudflare",
        "Telegram" => "Settings.DpiProbeTelegram",
        "Discord" => "Settings.DpiProbeDiscord",
        "YouTube" => "Settings.DpiProbeYouTube",
        "GitHub" => "Settings.DpiProbeGitHub",
        _ => "Settings.DpiProbeUnknown",
    };

    /// <summary>
    /// WPF pack URIs for bundled SVG icons. Unknown names return null, so the line has no image.
    /// </summary>
    private static string? MapProbeIconUri(string probeName) => probeName switch
    {
        "Google 204" => "pack://application:,,,/Assets/icons/network/google.svg",
        "Cloudflare 204" => "pack://application:,,,/Assets/icons/network/cloudflare.svg",
        "Telegram" => "pack://application:,,,/Assets/icons/network/telegram.svg",
        "Discord" => "pack://application:,,,/Assets/icons/network/discord.svg",
        "YouTube" => "pack://application:,,,/Assets/icons/network/youtube.svg",
        "GitHub" => "pack://application:,,,/Assets/icons/network/github.svg",
        _ => null,
    };

    /// <summary>
    /// Both collections are read-only and only cleared and refilled, never replaced, so bound views
    /// keep the same instance.
    /// </summary>
    private readonly ObservableCollection<DpiDiagnosticProbeLineViewModel> _pathCheckLines = new();
    private readonly ObservableCollection<DpiDiagnosticProbeLineViewModel> _dpiDiagnosticProbeLines = new();
    private bool _isPathCheckRunning;
    private string? _pathCheckSummary;
    private string? _pathCheckReport;
    private bool _isDpiDiagnosticRunning;
    private string? _dpiDiagnosticSummary;
    private string? _dpiDiagnosticLoadingMessage;
    /// <summary>
    /// Null before the first run and during each run.
    /// </summary>
    private DpiDiagnosticVerdict? _lastDpiVerdict;
}
