/*
 * Backs a settings screen for a direct-mode service. It keeps an editable DirectOptions record,
 * loads it from a JSON preferences file at construction, validates it before starting or reloading
 * the service, and writes it back after each successful start, reload or strategy search. Every
 * setter replaces the immutable options with a with-expression and raises notifications, and
 * Refresh re-raises derived state and re-evaluates every command. Diagnostics run either as a
 * one-off probe or as a search that reloads the running service with candidate configurations,
 * keeps the best-scoring one, and rolls back if the search loaded a candidate but never committed.
 * Service, VPN and culture events all go through OnChanged, which may cancel diagnostics and then
 * marshals Refresh onto the UI dispatcher.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Infrastructure.Direct;
using TelroRex.Services;

namespace TelroRex.ViewModels;

public sealed class DirectViewModel : ViewModelBase, IDisposable
{
    private readonly IDirectModeService _service;
    private readonly IVpnConnectionManager _vpn;
    private readonly ILocalizationManager _localization;
    private readonly string _preferencesPath;
    /// <summary>
    /// Starts from the recommended defaults; the constructor replaces it only when a saved file
    /// loads and validates.
    /// </summary>
    private DirectOptions _options = Recommended(new DirectOptions());
    /// <summary>
    /// Gates most commands and all editing while a start, reload or diagnostic run is in flight;
    /// each of those runs clears it in its finally block.
    /// </summary>
    private bool _busy;
    private string? _error;
    /// <summary>
    /// Host list for diagnostics; DiagnoseAsync accepts only one to four hosts after normalization.
    /// </summary>
    private string _diagnosticHosts = "youtube.com";
    private readonly IDirectDiagnosticsService? _diagnostics;
    /// <summary>
    /// Non-null only while DiagnoseAsync runs; CancelCheckCommand is enabled exactly while it is
    /// set, and CancelDiagnostics reads it from event handlers.
    /// </summary>
    private CancellationTokenSource? _diagnosticCancellation;
    /// <summary>
    /// True only during a strategy search; OnChanged uses it to cancel the search when the service
    /// leaves the Running state.
    /// </summary>
    private bool _searching;
    private string _diagnosticIp = "";
    private bool _diagnosticReferenceDns;
    private bool _diagnosticFullScan;
    private int _diagnosticAttempts = 1;
    public IReadOnlyList<int> DiagnosticAttemptChoices { get; } = [1, 2, 3];
    /// <summary>
    /// Last report shown, kept so Refresh can rebuild the rows in the current culture and
    /// ExportReport can save it.
    /// </summary>
    private DirectDiagnosticReport? _report;
    /// <summary>
    /// Candidate id committed by the last search, or "current" when the running configuration
    /// stayed best; null leaves SearchResult empty.
    /// </summary>
    private string? _searchResult;
    public bool DiagnosticFullScan { get => _diagnosticFullScan; set { _diagnosticFullScan = value; OnPropertyChanged(nameof(DiagnosticFullScan)); } }
    public int DiagnosticAttempts { get => _diagnosticAttempts; set { _diagnosticAttempts = value; OnPropertyChanged(nameof(DiagnosticAttempts)); } }
    public bool DiagnosticReferenceDns { get => _diagnosticReferenceDns; set { _diagnosticReferenceDns = value; OnPropertyChanged(nameof(DiagnosticReferenceDns)); } }
    public string DiagnosticIp { get => _diagnosticIp; set { _diagnosticIp = value; OnPropertyChanged(nameof(DiagnosticIp)); } }
    public IReadOnlyList<DirectProfile> Profiles { get; } = Enum.GetValues<DirectProfile>();
    /// <summary>
    /// Holds one row per target and test, rebuilt by ShowReport on each new report and on each
    /// Refresh.
    /// </summary>
    public ObservableCollection<DirectDiagnosticRow> DiagnosticRows { get; } = [];
    public DirectViewModel(IDirectModeService service, IVpnConnectionManager vpn,
        ILocalizationManager localization, string? preferencesPath = null,
        IDirectDiagnosticsService? diagnostics = null)
    {
        _service = service;
        _vpn = vpn;
        _localization = localization;
        _diagnostics = diagnostics;
        // When no path is injected, uses preferences.json in a direct subfolder under the local
        // application data folder.
        _preferencesPath = preferencesPath ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ValreDor", "direct",
            "preferences.json");
        // Any listed read, parse or validation failure leaves _options at the recommended
        // defaults; other exception types propagate out of the constructor.
        try
        {
            // Missing files, files over 3,000,000 bytes, null JSON and undefined profile values
            // are all ignored.
            if (File.Exists(_preferencesPath) && new FileInfo(_preferencesPath).Length <= 3_000_000 &&
                JsonSerializer.Deserialize<DirectOptions>(File.ReadAllText(_preferencesPath)) is
                    { } saved && Enum.IsDefined(saved.Profile))
            {
                // Advanced configuration implies manual settings, so a file with
                // UseAdvancedConfiguration true but UseManualSettings false loads as manual.
                saved = saved with
                {
                    UseManualSettings = saved.UseManualSettings || saved.UseAdvancedConfiguration
                };
                // Non-manual saves are reset to the recommended flags before validation, so only
                // their domain lists and advanced text carry over.
                _options = DirectArguments.ValidateOptions(saved.UseManualSettings
                    ? saved : Recommended(saved));
                // Drops one fixed entry from the excluded list on every load; lines are split on
                // '\n' and compared exactly, so a variant with different case or a trailing '\r'
                // stays.
                _options = _options with
                {
                    ExcludedDomains =
                        string.Join('\n', _options.ExcludedDomains.Split('\n').Where(
                            domain => domain != "vk.com"))
                };
            }
        }
        catch (Exception preferencesException) when (preferencesException is
            IOException or UnauthorizedAccessException or JsonException or
            DirectModeException or ArgumentException) { }
        // The command predicates read live state, and Refresh re-evaluates them after every state
        // change.
        StartCommand = new AsyncRelayCommand(StartAsync,
            () => !_busy && !_service.IsActive && !VpnActive);
        StopCommand = new AsyncRelayCommand(StopAsync,
            () => _service.IsActive);
        InsertExampleCommand = new RelayCommand(InsertExample, () => CanEdit);
        ApplyConfigurationCommand = new AsyncRelayCommand(ApplyConfigurationAsync,
            () => !_busy && State == DirectModeState.Running &&
                UseAdvancedConfiguration && !VpnActive);
        CheckCommand = new AsyncRelayCommand(() => DiagnoseAsync(false),
            () => !_busy && _diagnostics is not null && !VpnActive);
        // A search needs the service running with an advanced configuration, and the edited
        // options must equal the ones the service runs. Both are records, so the comparison is by
        // value.
        FindStrategyCommand = new AsyncRelayCommand(() => DiagnoseAsync(true),
            () => !_busy && _diagnostics is not null && State == DirectModeState.Running &&
                UseAdvancedConfiguration && _options == _service.Options && !VpnActive);
        CancelCheckCommand = new RelayCommand(CancelDiagnostics,
            () => _diagnosticCancellation is not null);
        ExportReportCommand = new RelayCommand(ExportReport,
            () => _report is not null && !_busy);
        AddDomainCommand = new RelayCommand(AddDomains,
            () => CanEdit && !string.IsNullOrWhiteSpace(DomainInput));
        RemoveDomainCommand = new RelayCommand<string>(RemoveDomain,
            domain => CanEdit && domain is not null);
        // All three subscriptions are removed in Dispose.
        _service.Changed += OnChanged;
        _vpn.StateChanged += OnVpnChanged;
        _localization.CultureChanged += OnChanged;
    }
    /// <summary>
    /// Overwrites only the profile and the mode flags; Domains, ExcludedDomains and
    /// AdvancedConfiguration carry over from the given options.
    /// </summary>
    private static DirectOptions Recommended(DirectOptions options) => options with
    {
        Profile = DirectProfile.Balanced,
        HandleHttp = true,
        HandleQuic = true,
        UseManualSettings = false,
        UseAdvancedConfiguration = false,
        AutoDetect = true
    };
    public bool UseManualSettings
    {
        get => _options.UseManualSettings;
        set
        {
            // Turning manual mode on also turns AutoDetect off. Turning it off resets every
            // recommended field, including UseAdvancedConfiguration, which is why the extra
            // notifications follow.
            _options = value ? _options with { UseManualSettings = true, AutoDetect = false }
                : Recommended(_options);
            OnPropertyChanged(nameof(UseManualSettings));
            OnPropertyChanged(nameof(Profile));
            OnPropertyChanged(nameof(HandleHttp));
            OnPropertyChanged(nameof(HandleQuic));
            OnPropertyChanged(nameof(UseAdvancedConfiguration));
            Refresh();
        }
    }
    public DirectProfile Profile { get => _options.Profile;
        set { _options = _options with { Profile = value }; OnPropertyChanged(nameof(Profile)); } }
    public string Domains
    {
        get => _options.Domains;
        set
        {
            // Changing the raw text invalidates the split list, the count and the filtered view.
            _options = _options with { Domains = value };
            OnPropertyChanged(nameof(Domains));
            OnPropertyChanged(nameof(DomainItems));
            OnPropertyChanged(nameof(DomainCount));
            RefreshDomainSearch();
        }
    }
    private string? _cachedDomains;
    private IReadOnlyList<string> _cachedDomainItems = [];
    public IReadOnlyList<string> DomainItems
    {
        get
        {
            // Splits again only when the text differs from the last split. Both '\r' and '\n'
            // separate entries, so "a.com\r\nb.com" gives two items and blank lines vanish.
            if (_cachedDomains != Domains)
            {
                _cachedDomains = Domains;
                _cachedDomainItems = Domains.Split(['\r', '\n'],
                    StringSplitOptions.RemoveEmptyEntries);
            }
            return _cachedDomainItems;
        }
    }
    private string _domainSearch = "";
    public string DomainSearch
    {
        get => _domainSearch;
        set
        {
            _domainSearch = value;
            OnPropertyChanged(nameof(DomainSearch));
            RefreshDomainSearch();
        }
    }
    /// <summary>
    /// Does a case-insensitive substring match on the trimmed search text, so "TUBE" matches
    /// "youtube.com"; a blank search returns the cached list itself.
    /// </summary>
    public IReadOnlyList<string> FilteredDomains =>
        string.IsNullOrWhiteSpace(DomainSearch)
            ? DomainItems
            : DomainItems.Where(domain => domain.Contains(DomainSearch.Trim(),
                StringComparison.OrdinalIgnoreCase)).ToArray();
    public int FilteredDomainCount => FilteredDomains.Count;
    /// <summary>
    /// Each row is 44 high and the count is clamped to one to six rows, so 0 matches still reserves
    /// 44 and 10 matches gives 264.
    /// </summary>
    public double DomainListHeight => Math.Clamp(FilteredDomainCount, 1, 6) * 44;
    /// <summary>
    /// Tells a search with no hits apart from an empty list.
    /// </summary>
    public bool HasNoDomainMatches => DomainCount > 0 && FilteredDomainCount == 0;
    private void RefreshDomainSearch()
    {
        OnPropertyChanged(nameof(FilteredDomains));
        OnPropertyChanged(nameof(FilteredDomainCount));
        OnPropertyChanged(nameof(DomainListHeight));
        OnPropertyChanged(nameof(HasNoDomainMatches));
    }
    public int DomainCount => DomainItems.Count;
    private string _domainInput = "";
    private bool _domainInputInvalid;
    public string DomainInput
    {
        get => _domainInput;
        set
        {
            _domainInput = value;
            // Any edit clears the invalid flag, so the error disappears as soon as the user types.
            _domainInputInvalid = false;
            OnPropertyChanged(nameof(DomainInput));
            OnPropertyChanged(nameof(DomainInputError));
            AddDomainCommand.NotifyCanExecuteChanged();
        }
    }
    public string DomainInputError => _domainInputInvalid ? GetString("Direct.Error.invalid_domains") : "";
    public IRelayCommand AddDomainCommand { get; }
    public IRelayCommand<string?> RemoveDomainCommand { get; }
    private void AddDomains()
    {
        if (!CanEdit) return;
        try
        {
            IEnumerable<string> domains = DomainInput.Split([' ', '\t', ',', ';', '\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries).Select(value =>
                Uri.TryCreate(value, UriKind.Absolute, out Uri? url) &&
                    url.Scheme is "http" or "https" ? url.IdnHost : value);
            // If normalization throws here or in the merge below, Domains is left unchanged and
            // the input stays for correction, because both assignments come after the calls.
            string normalized = string.Join('\n', DirectArguments.NormalizeDomains(
                string.Join('\n', domains), false));
            // The existing list plus the new items goes through the same normalization before it
            // replaces Domains.
            Domains = string.Join('\n', DirectArguments.NormalizeDomains(
                Domains + "\n" + normalized, false));
            DomainInput = "";
        }
        catch (Exception domainException) when (domainException is
            DirectModeException or ArgumentException or UriFormatException)
        {
            // Raised only here; DomainInput's setter clears the flag, so the input is deliberately
            // not reset on failure.
            _domainInputInvalid = true;
            OnPropertyChanged(nameof(DomainInputError));
        }
    }
    private void RemoveDomain(string? domain)
    {
        if (!CanEdit || domain is null) return;
        // Removes every line equal to the value under ordinal, case-sensitive comparison, then
        // rejoins the rest with '\n'.
        Domains = string.Join('\n', DomainItems.Where(value => value != domain));
    }
    public string ExcludedDomains { get => _options.ExcludedDomains;
        set { _options = _options with { ExcludedDomains = value }; OnPropertyChanged(nameof(ExcludedDomains)); } }
    public string DiagnosticHosts { get => _diagnosticHosts;
        set { _diagnosticHosts = value; OnPropertyChanged(nameof(DiagnosticHosts)); } }
    public bool CanCheck => !_busy && !VpnActive;
    /// <summary>
    /// Builds a localized label from the candidate id; for example, "current" reads the key
    /// Direct.Diagnostics.Candidate.current.
    /// </summary>
    public string SearchResult => _searchResult is null ? "" :
        GetString("Direct.Diagnostics.Selected") + ": " +
        GetString("Direct.Diagnostics.Candidate." + _searchResult);
    public IAsyncRelayCommand CheckCommand { get; }
    public IAsyncRelayCommand FindStrategyCommand { get; }
    public IRelayCommand CancelCheckCommand { get; }
    public IRelayCommand ExportReportCommand { get; }
    public bool HandleHttp { get => _options.HandleHttp; set { _options = _options with { HandleHttp = value }; OnPropertyChanged(nameof(HandleHttp)); } }
    public bool HandleQuic { get => _options.HandleQuic; set { _options = _options with { HandleQuic = value }; OnPropertyChanged(nameof(HandleQuic)); } }
    public bool UseAdvancedConfiguration
    {
        get => _options.UseAdvancedConfiguration;
        set
        {
            // Either way AutoDetect goes off. Enabling forces manual settings on, while disabling
            // leaves UseManualSettings as it was.
            _options = _options with { UseAdvancedConfiguration = value,
                AutoDetect = false, UseManualSettings = value || _options.UseManualSettings };
            OnPropertyChanged(nameof(UseAdvancedConfiguration));
            OnPropertyChanged(nameof(UseManualSettings));
        }
    }
    public string AdvancedConfiguration
    {
        get => _options.AdvancedConfiguration;
        set
        {
            _options = _options with { AdvancedConfiguration = value };
            OnPropertyChanged(nameof(AdvancedConfiguration));
            // Re-evaluates the search command, whose predicate compares these options with the
            // running ones.
            FindStrategyCommand?.NotifyCanExecuteChanged();
        }
    }
    public bool CanEdit => !_busy && !_service.IsActive;
    public bool IsActive => _service.IsActive;
    /// <summary>
    /// Also allows editing the advanced text while the service runs, so ApplyConfigurationCommand
    /// can reload it in place.
    /// </summary>
    public bool CanEditConfiguration => !_busy && (CanEdit ||
        (State == DirectModeState.Running && UseAdvancedConfiguration));
    public DirectModeState State => _service.Snapshot.State;
    public string Status => GetString("Direct.State." + _service.Snapshot.State);
    /// <summary>
    /// A local error code takes precedence over the service's; either one maps to a
    /// Direct.Error.&lt;code&gt; resource key.
    /// </summary>
    public string Error => _error is null && _service.Snapshot.ErrorCode is null ? "" :
        GetString("Direct.Error." + (_error ?? _service.Snapshot.ErrorCode));
    /// <summary>
    /// Any state other than Disconnected counts as active and blocks start, apply and both
    /// diagnostic commands.
    /// </summary>
    public bool VpnActive => _vpn.CurrentState != VpnConnectionState.Disconnected;
    public IAsyncRelayCommand StartCommand { get; }
    public IAsyncRelayCommand StopCommand { get; }
    public IRelayCommand InsertExampleCommand { get; }
    public IAsyncRelayCommand ApplyConfigurationCommand { get; }
    private void InsertExample()
    {
        try
        {
            // The example is built from the current options. If that throws, the error code is
            // shown and the configuration text is left as it was.
            AdvancedConfiguration = DirectArguments.CreateAdvancedExample(_options);
            UseAdvancedConfiguration = true;
            _error = null;
        }
        catch (DirectModeException exception) { _error = exception.Code; }
        Refresh();
    }
    private async Task StartAsync()
    {
        _busy = true;
        _error = null;
        Refresh();
        // Cancellation ends the start quietly; any exception other than DirectModeException shows
        // engine_start_failed.
        try
        {
            // Re-applies the recommended flags unless manual mode is on, and uses the validated
            // result. The domain fields are re-announced in case validation changed them.
            _options = DirectArguments.ValidateOptions(UseManualSettings ? _options : Recommended(_options));
            OnPropertyChanged(nameof(Domains));
            OnPropertyChanged(nameof(ExcludedDomains));
            // Preferences are saved only after the service has started, so a failed start leaves
            // the file untouched.
            await _service.StartAsync(_options);
            await SavePreferencesAsync();
        }
        catch (DirectModeException exception) { _error = exception.Code; }
        catch (OperationCanceledException) { }
        catch (Exception) { _error = "engine_start_failed"; }
        finally { _busy = false; Refresh(); }
    }
    private async Task StopAsync()
    {
        // Cancels any running diagnostic first so a search stops reloading the service; unlike
        // start and apply, stopping does not set _busy.
        CancelDiagnostics();
        try { await _service.StopAsync(); _error = null; }
        catch (Exception) { _error = "engine_stop_failed"; }
        Refresh();
    }
    private async Task ApplyConfigurationAsync()
    {
        _busy = true;
        _error = null;
        Refresh();
        try
        {
            // Validates the options as edited, without re-applying the recommended flags, then
            // reloads the running service.
            _options = DirectArguments.ValidateOptions(_options);
            await _service.ReloadAsync(_options);
            await SavePreferencesAsync();
        }
        catch (DirectModeException exception) { _error = exception.Code; }
        catch (OperationCanceledException) { }
        catch (Exception) { _error = "reload_failed"; }
        finally { _busy = false; Refresh(); }
    }
    private async Task SavePreferencesAsync()
    {
        // Only IO and access failures become settings_save_failed; any other exception from
        // serialization propagates to the caller.
        try
        {
            // The null-forgiving operator relies on the preferences path having a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(_preferencesPath)!);
            // Writes to a .tmp sibling and then moves it over the target with overwrite, so a
            // failed write leaves the previous file in place.
            string temporary = _preferencesPath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(_options));
            File.Move(temporary, _preferencesPath, true);
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException) { _error = "settings_save_failed"; }
    }
    private async Task DiagnoseAsync(bool search)
    {
        if (_diagnostics is null) return;
        _busy = true;
        _searching = search;
        _error = null;
        _searchResult = null;
        using CancellationTokenSource cancellation = new();
        // Published so the cancel command and event handlers can reach it. The finally block
        // clears the field before the local using disposes the source.
        _diagnosticCancellation = cancellation;
        // Snapshot of the running options; the rollback in finally restores exactly these.
        DirectOptions? original = _service.Options;
        // committed means the best option set is live. changed means at least one candidate was
        // loaded. Together they decide whether finally rolls back.
        bool committed = false;
        bool changed = false;
        Refresh();
        try
        {
            string[] hosts = DirectArguments.NormalizeDomains(DiagnosticHosts, false).ToArray();
            // For example, an empty list or five hosts both fail with invalid_diagnostic_request.
            if (hosts.Length is < 1 or > 4)
                throw new DirectModeException("invalid_diagnostic_request");
            DirectDiagnosticSettings diagnosticSettings = new(DiagnosticReferenceDns,
                DiagnosticIp, DiagnosticFullScan, DiagnosticAttempts);
            if (!search)
            {
                // A plain check probes with the edited HTTP and QUIC flags and never touches the
                // service. Its limit is 30_000 for a full scan and 20_000 otherwise.
                DirectProbeResult result = await _diagnostics.ProbeAdvancedAsync(hosts,
                    HandleHttp, HandleQuic, diagnosticSettings,
                    DiagnosticFullScan ? 30_000 : 20_000, cancellation.Token);
                ShowReport(result.Report);
                return;
            }
            // A search works only against what the service runs; edited but unapplied options fail
            // with reload_failed.
            if (original is null || original != _options)
                throw new DirectModeException("reload_failed");
            IReadOnlyList<string> includes = DirectArguments.NormalizeDomains(original.Domains, false);
            IReadOnlyList<string> excludes = DirectArguments.NormalizeDomains(original.ExcludedDomains, true);
            // Every host must fall under an included domain and under no excluded one. With
            // youtube.com included and ads.youtube.com excluded, m.youtube.com passes, but
            // ads.youtube.com and example.com are rejected.
            if (hosts.Any(host => !includes.Any(domain =>
                    Within(host, domain)) || excludes.Any(domain =>
                        Within(host, domain))))
            {
                throw new DirectModeException("invalid_diagnostic_request");
            }
            DirectSearchPlan plan = await _diagnostics.BuildPlanAsync(
                original.AdvancedConfiguration, hosts, cancellation.Token);
            // The plan's budget caps the whole search. When it elapses, pending awaits are
            // cancelled, the run ends without an error, and finally restores the original if a
            // candidate was loaded.
            cancellation.CancelAfter(plan.BudgetMs);
            Stopwatch elapsed = Stopwatch.StartNew();
            DirectOptions best = original;
            string bestId = "current";
            // Probes the running configuration first as the baseline, with a limit of 6_000 or the
            // whole budget if that is smaller.
            DirectProbeResult bestResult = await _diagnostics.ProbeAdvancedAsync(hosts,
                original.HandleHttp, original.HandleQuic, diagnosticSettings,
                Math.Min(6_000, plan.BudgetMs), cancellation.Token);
            ShowReport(bestResult.Report);
            // Tries candidates only when the baseline neither passed every host nor reported no
            // usable targets.
            if (!bestResult.AllRequestedPassed && !bestResult.NoUsableTargets)
            {
                // Skips the first candidate and tries at most MaxTrials - 1 of the rest; with
                // MaxTrials 5, positions 1 to 4 are tried.
                foreach (DirectCandidate candidate in plan.Candidates.Skip(1).Take(plan.MaxTrials - 1))
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    int remaining = plan.BudgetMs - (int)elapsed.ElapsedMilliseconds;
                    // Stops before a reload once less than 2_000 of the budget remains.
                    if (remaining < 2_000) break;
                    DirectOptions trial = original with
                    {
                        AdvancedConfiguration = candidate.Configuration.GetRawText()
                    };
                    // Set before the reload so that a failure or cancellation during the reload
                    // still triggers the rollback.
                    changed = true;
                    await _service.ReloadAsync(trial, cancellation.Token);
                    // Waits PaceMs after each reload before probing.
                    await Task.Delay(plan.PaceMs, cancellation.Token);
                    remaining = plan.BudgetMs - (int)elapsed.ElapsedMilliseconds;
                    // After the pause a trial still needs at least 100 left. Its probe limit is
                    // the remaining budget capped at 6_000; with 4_500 left, the limit is 4_500.
                    if (remaining < 100) break;
                    DirectProbeResult result = await _diagnostics.ProbeAdvancedAsync(
                        hosts, original.HandleHttp, original.HandleQuic,
                        diagnosticSettings, Math.Min(6_000, remaining), cancellation.Token);
                    ShowReport(result.Report);
                    // Only a strictly higher score replaces the best, so ties keep the earlier
                    // set, starting with the running configuration.
                    if (result.Score > bestResult.Score)
                    {
                        best = trial;
                        bestId = candidate.Id;
                        bestResult = result;
                    }
                    // A candidate that passes every requested host ends the loop, even if a later
                    // candidate might score higher.
                    if (result.AllRequestedPassed) break;
                }
            }
            // Reloads only when the live set is not the best, for example when the winner came
            // before the last trial or the baseline stayed best.
            if (_service.Options != best) await _service.ReloadAsync(best, cancellation.Token);
            // From here on, nothing rolls back, because the best set is already live.
            committed = true;
            _options = best;
            _searchResult = bestId;
            // The best result's rows replace those of the last trial.
            ShowReport(bestResult.Report);
            OnPropertyChanged(nameof(AdvancedConfiguration));
            await SavePreferencesAsync();
        }
        catch (OperationCanceledException) { }
        catch (DirectModeException exception) { _error = exception.Code; }
        catch (Exception) { _error = "diagnostic_failed"; }
        finally
        {
            // Rolls back only a search that loaded a candidate and never committed, and only while
            // the service still runs with no VPN up. It uses its own 7-second token because the
            // search token may already be cancelled.
            if (search && changed && !committed && original is not null &&
                State == DirectModeState.Running && !VpnActive)
            {
                try
                {
                    using CancellationTokenSource rollback =
                        new(TimeSpan.FromSeconds(7));
                    await _service.ReloadAsync(original, rollback.Token);
                }
                catch (Exception)
                {
                    // A failed rollback is reported only while the service still runs without a
                    // VPN; otherwise the earlier error code stays.
                    if (State == DirectModeState.Running && !VpnActive)
                        _error = "reload_failed";
                }
            }
            // Cleared only after any rollback, so the commands stay disabled until the rollback
            // finishes.
            _diagnosticCancellation = null;
            _searching = false;
            _busy = false;
            Refresh();
        }
    }
    /// <summary>
    /// Matches the domain itself or a dot-separated subdomain, case-sensitive. "m.youtube.com" is
    /// within "youtube.com", but "notyoutube.com" is not.
    /// </summary>
    private static bool Within(string host, string domain) =>
        host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);
    private void ShowReport(DirectDiagnosticReport report)
    {
        _report = report;
        // Rows are rebuilt from scratch, so labels localized through GetString follow the current
        // culture.
        DiagnosticRows.Clear();
        foreach (DirectDiagnosticTarget target in report.Targets)
        {
            foreach (DirectDiagnosticOutcome value in target.Tests)
            {
                // Known kinds get fixed labels, and any other kind is shown upper-cased, so "http"
                // becomes "HTTP". The result reads status, optional reason, elapsed ms, optional
                // HTTP code, and passed/total when more than one attempt ran, such as "· 120 ms ·
                // HTTP 200 · 2/3".
                DiagnosticRows.Add(new DirectDiagnosticRow(
                    target.Host,
                    value.Kind switch
                    {
                        "tls" => "HTTPS",
                        "tls12" => "HTTPS / TLS 1.2",
                        "tls13" => "HTTPS / TLS 1.3",
                        "quic" => "QUIC v1 / HTTP3",
                        "dns_reference" => "DNS / DoH",
                        "ip_reachability" => GetString("Direct.Diagnostics.IpReachability"),
                        _ => value.Kind.ToUpperInvariant()
                    },
                    GetString("Direct.Diagnostics.Status." + value.Status) +
                        (value.Reason is null ? "" : " · " + GetString("Direct.Diagnostics.Reason." + value.Reason)) +
                        $" · {value.ElapsedMs} ms" +
                        (value.HttpStatus is { } status ? $" · HTTP {status}" : "") +
                        (value.Attempts > 1 ? $" · {value.AttemptsPassed}/{value.Attempts}" : "")));
            }
        }
    }
    private void ExportReport()
    {
        if (_report is null) return;
        // Uses the desktop save dialog, so this must run on the UI thread; cancelling the dialog
        // exports nothing.
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Filter = "JSON (*.json)|*.json",
            FileName = "ValreDor-Direct-diagnostics.json",
            AddExtension = true
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Copies the report serializer options and adds only indentation, so the exported JSON
            // keeps the report's naming settings.
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(_report,
                new JsonSerializerOptions(DirectDiagnosticsService.JsonOptions)
                    { WriteIndented = true }));
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException)
        {
            // Export failures reuse the settings save error code.
            _error = "settings_save_failed";
            Refresh();
        }
    }
    public sealed record DirectDiagnosticRow(string Host, string Kind, string Result);
    /// <summary>
    /// Routes VPN state changes into the common handler.
    /// </summary>
    private void OnVpnChanged(object? sender, VpnConnectionStateChangedEventArgs e) => OnChanged(sender, EventArgs.Empty);

    private void OnChanged(object? sender, EventArgs e)
    {
        // Runs on the raising thread before any marshaling. It cancels when a VPN becomes active,
        // or when a search runs and the service is no longer Running.
        if (VpnActive || (_searching && State != DirectModeState.Running))
            CancelDiagnostics();
        // Events may arrive off the UI thread, in which case Refresh is queued on the dispatcher;
        // with no application present, Refresh runs inline.
        System.Windows.Threading.Dispatcher? dispatcher =
            System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Refresh);
            return;
        }
        Refresh();
    }

    private void Refresh()
    {
        // Re-raises every derived property and re-evaluates every command, since most depend on
        // _busy, the service snapshot or the VPN state, which change without passing through a
        // setter.
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(VpnActive));
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(DomainInputError));
        AddDomainCommand.NotifyCanExecuteChanged();
        RemoveDomainCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditConfiguration));
        OnPropertyChanged(nameof(CanCheck));
        OnPropertyChanged(nameof(SearchResult));
        // Rebuilds the report rows so their localized text follows a culture change.
        if (_report is not null) ShowReport(_report);
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        InsertExampleCommand.NotifyCanExecuteChanged();
        ApplyConfigurationCommand.NotifyCanExecuteChanged();
        CheckCommand.NotifyCanExecuteChanged();
        FindStrategyCommand.NotifyCanExecuteChanged();
        CancelCheckCommand.NotifyCanExecuteChanged();
        ExportReportCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        // Cancels a running diagnostic without waiting for it, then detaches all three handlers.
        CancelDiagnostics();
        _service.Changed -= OnChanged;
        _vpn.StateChanged -= OnVpnChanged;
        _localization.CultureChanged -= OnChanged;
    }

    private void CancelDiagnostics()
    {
        // Reads the field with Volatile.Read because event handlers may call this from other
        // threads; a source that DiagnoseAsync has already disposed is ignored.
        try { Volatile.Read(ref _diagnosticCancellation)?.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}
