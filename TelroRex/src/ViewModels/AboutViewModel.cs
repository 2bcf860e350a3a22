/*
 * Backs an About screen: the constructor gathers read-only version, sing-box, device, runtime and
 * hardware-id strings, plus support links that configuration can override, and then drives an
 * update flow through commands. A check asks the website metadata service for a newer version;
 * when one is found, a download starts at once, and a finished download starts the installer and
 * shuts the application down. The flags IsCheckingForUpdates, IsUpdateAvailable, IsDownloading and
 * IsReadyToInstall are shared state: each of their setters re-evaluates the three update commands.
 * Results of awaited calls are passed back through UiDispatcher before bound state changes, and a
 * culture change rebuilds the status text from the flags.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Infrastructure.SingBox;
using TelroRex.Core.Infrastructure.Updates;
using TelroRex.Services;
using TelroRex.Utilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels;

public sealed class AboutViewModel : ViewModelBase
{
    private const string DefaultTelegramChannelUrl = "https://t.me/example_channel";
    private const string DefaultTelegramSupportUrl = "https://t.me/example_support_bot";
    private readonly IConfiguration? _configuration;
    private readonly ILocalizationManager _localizationManager;
    private readonly IWebsiteUpdateMetadataService _websiteUpdateMetadataService;
    private readonly IUpdateDownloadService _updateDownloadService;
    private readonly INotificationService? _notificationService;
    private readonly SystemTrayService? _trayService;
    private readonly ILogger<AboutViewModel> _logger;
    /// <summary>
    /// May hold null: the constructor's null checks show the version lookup can fail, and the
    /// update check and Version text both handle that case.
    /// </summary>
    private readonly Version _currentVersion;

    private string _updateStatusMessage;
    private bool _isHwidVisible;
    private bool _isUpdateAvailable;
    private bool _isDownloading;
    private bool _isReadyToInstall;
    private bool _isCheckingForUpdates;
    private double _downloadProgress;
    private string? _downloadedInstallerPath;
    /// <summary>
    /// Written only inside UI-dispatched callbacks after a check; the download reads DownloadUrl,
    /// Checksum and FileSize from it, and ReleaseNotesText is derived from it.
    /// </summary>
    private UpdateCheckResult? _latestUpdateInfo;
    /// <summary>
    /// Replaced at each download start, after the previous source's token is cancelled.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    public AboutViewModel(
        IConfiguration? configuration,
        ILocalizationManager localizationManager,
        IWebsiteUpdateMetadataService websiteUpdateMetadataService,
        IUpdateDownloadService updateDownloadService,
        ILogger<AboutViewModel> logger,
        INotificationService? notificationService = null,
        SystemTrayService? trayService = null)
    {
        _configuration = configuration;
        _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
        _websiteUpdateMetadataService = websiteUpdateMetadataService ?? throw new ArgumentNullException(nameof(websiteUpdateMetadataService));
        _updateDownloadService = updateDownloadService ?? throw new ArgumentNullException(nameof(updateDownloadService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _notificationService = notificationService;
        _trayService = trayService;

        var currentVersion = ApplicationVersionInfo.GetCurrentVersion();
        _currentVersion = currentVersion;
        // With no version, Version shows the localized unknown text, and the update check sends
        // "0.0.0".
        Version = currentVersion?.ToString() ?? GetString("About.Unknown");
        ProgramVersion = ApplicationVersionInfo.GetCurrentVersionDisplay(GetString("About.Unknown"));
        AppName = ApplicationVersionInfo.GetAppName("ValreDor");
        TunVersion = GetSingBoxVersion();
        Hwid = GetOrCreateHwid();
        DeviceInfo = BuildDeviceInfo();
        RuntimeInfo = BuildRuntimeInfo();
        Locale = CultureInfo.CurrentUICulture.Name;
        // Configured values are trimmed; a missing key or absent configuration falls back to the
        // default, but a key present with an empty value stays empty, because only null reaches
        // the ?? fallback.
        TelegramChannelUrl = configuration?["Support:ChannelUrl"]?.Trim()
            ?? DefaultTelegramChannelUrl;
        TelegramSupportUrl = configuration?["Support:TelegramUrl"]?.Trim()
            ?? DefaultTelegramSupportUrl;
        // The pricing link prefers Profile:PricingUrl, then Profile:ManageSubscriptionUrl, then a
        // fixed default.
        PricingUrl = configuration?["Profile:PricingUrl"]?.Trim()
            ?? configuration?["Profile:ManageSubscriptionUrl"]?.Trim()
            ?? "https://vpn.example";
        // Set on the field, not the property, so no change notification is raised during
        // construction.
        _updateStatusMessage = GetString("About.UpdateUpToDate");

        // The CanExecute predicates read backing fields, so they are re-run only through
        // RefreshCommands, which the flag setters call.
        CheckForUpdatesCommand = new RelayCommand(ExecuteCheckForUpdates, CanCheckForUpdates);
        DownloadUpdateCommand = new RelayCommand(ExecuteDownloadUpdate, CanDownloadUpdate);
        InstallUpdateCommand = new RelayCommand(ExecuteInstallUpdate, CanInstallUpdate);
        OpenLinkCommand = new RelayCommand<string>(OpenLink);
        ToggleHwidVisibilityCommand = new RelayCommand(ToggleHwidVisibility);
        _localizationManager.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// Rebuilds the status text from state in this order: ready to install, then downloading, with
    /// progress rounded to whole percent (42.7 gives "43"), then update available, else up to date.
    /// A check-failed or download-failed message is replaced by one of these four.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        if (_isReadyToInstall)
        {
            _updateStatusMessage = GetString("About.DownloadComplete");
        }
        else if (_isDownloading)
        {
            _updateStatusMessage = string.Format(
                GetString("About.Downloading"),
                _downloadProgress.ToString("F0"));
        }
        else if (_isUpdateAvailable && _latestUpdateInfo != null)
        {
            _updateStatusMessage = string.Format(
                GetString("About.UpdateAvailable"),
                _latestUpdateInfo.LatestVersion);
        }
        else
        {
            _updateStatusMessage = GetString("About.UpdateUpToDate");
        }
        OnPropertyChanged(nameof(UpdateStatusMessage));
        // The button caption is the only HWID text that depends on culture; the masked or shown
        // value does not.
        OnPropertyChanged(nameof(HwidShowButtonText));
    }

    public string AppName { get; }

    public string Version { get; }

    public string ProgramVersion { get; }

    public string TunVersion { get; }

    public string Hwid { get; }

    /// <summary>
    /// The hidden form is a fixed mask whose length does not depend on Hwid.
    /// </summary>
    public string HwidDisplayText => _isHwidVisible ? Hwid : "••••••••••••••••••••••••••••••••••••••";

    public string HwidShowButtonText => _isHwidVisible ? GetString("About.HwidHide") : GetString("About.HwidShow");

    public string DeviceInfo { get; }

    public string RuntimeInfo { get; }

    public string Locale { get; }

    public string TelegramChannelUrl { get; }

    public string TelegramSupportUrl { get; }

    public string PricingUrl { get; }

    public string UpdateStatusMessage
    {
        get => _updateStatusMessage;
        private set => Set(ref _updateStatusMessage, value);
    }

    /// <summary>Release notes from the website update manifest; empty when unavailable (UI shows no notes block).</summary>
    public string ReleaseNotesText => _latestUpdateInfo?.ReleaseNotes?.Trim() ?? string.Empty;

    /// <summary>True when a release is offered and non-empty release notes are present — drives visibility of the notes block.</summary>
    public bool HasReleaseNotes => IsUpdateAvailable && !string.IsNullOrWhiteSpace(ReleaseNotesText);

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        private set
        {
            // Set returns true only on a real change, so the commands are refreshed only on
            // transitions; the other three flag setters follow the same pattern.
            if (Set(ref _isUpdateAvailable, value))
            {
                RefreshCommands();
            }
        }
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        private set
        {
            if (Set(ref _isDownloading, value))
            {
                RefreshCommands();
            }
        }
    }

    public bool IsReadyToInstall
    {
        get => _isReadyToInstall;
        private set
        {
            if (Set(ref _isReadyToInstall, value))
            {
                RefreshCommands();
            }
        }
    }

    public bool IsCheckingForUpdates
    {
        get => _isCheckingForUpdates;
        private set
        {
            if (Set(ref _isCheckingForUpdates, value))
            {
                RefreshCommands();
            }
        }
    }

    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => Set(ref _downloadProgress, value);
    }

    public ICommand CheckForUpdatesCommand { get; }
    public ICommand DownloadUpdateCommand { get; }
    public ICommand InstallUpdateCommand { get; }
    public ICommand OpenLinkCommand { get; }
    public ICommand ToggleHwidVisibilityCommand { get; }

    /// <summary>
    /// Checking is blocked while a check or a download runs.
    /// </summary>
    private bool CanCheckForUpdates() => !_isCheckingForUpdates && !_isDownloading;
    private bool CanDownloadUpdate() => _isUpdateAvailable && !_isDownloading && !_isReadyToInstall;
    /// <summary>
    /// Install also needs a non-blank installer path, which is set only after a successful
    /// download.
    /// </summary>
    private bool CanInstallUpdate() => _isReadyToInstall && !string.IsNullOrWhiteSpace(_downloadedInstallerPath);

    /// <summary>
    /// The casts match the three RelayCommand instances built in the constructor; OpenLink and
    /// ToggleHwidVisibility have no predicate and need no refresh.
    /// </summary>
    private void RefreshCommands()
    {
        (CheckForUpdatesCommand as RelayCommand)?.NotifyCanExecuteChanged();
        (DownloadUpdateCommand as RelayCommand)?.NotifyCanExecuteChanged();
        (InstallUpdateCommand as RelayCommand)?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs as fire-and-forget from the command. State is reset on the UI thread before the first
    /// await, so the Check button disables at once and any earlier offer, progress and installer
    /// path are dropped.
    /// </summary>
    private async void ExecuteCheckForUpdates()
    {
        IsCheckingForUpdates = true;
        UpdateStatusMessage = GetString("About.CheckingUpdates");
        IsUpdateAvailable = false;
        IsReadyToInstall = false;
        DownloadProgress = 0;
        _latestUpdateInfo = null;
        _downloadedInstallerPath = null;

        try
        {
            var currentVersion = _currentVersion is not null
                ? $"{_currentVersion.Major}.{_currentVersion.Minor}.{_currentVersion.Build}"
                : "0.0.0";

            // ConfigureAwait(false) lets the continuation run off the UI thread, so every state
            // change after it is posted through UiDispatcher.BeginInvoke.
            var result = await _websiteUpdateMetadataService.CheckForUpdateAsync(currentVersion, CancellationToken.None)
                .ConfigureAwait(false);
            // An offer whose version is blank is treated the same as no update.
            if (result.HasUpdate && !string.IsNullOrWhiteSpace(result.LatestVersion))
            {
                UiDispatcher.BeginInvoke(() =>
                {
                    _latestUpdateInfo = result;
                    IsUpdateAvailable = true;
                    UpdateStatusMessage = string.Format(GetString("About.UpdateAvailable"), result.LatestVersion);
                    OnPropertyChanged(nameof(ReleaseNotesText));
                    OnPropertyChanged(nameof(HasReleaseNotes));
                    _notificationService?.AddNotification(
                        GetString("About.UpdateAvailableTitle"),
                        string.Format(GetString("About.UpdateAvailable"), result.LatestVersion));
                    _trayService?.NotifyUpdateAvailable(result.LatestVersion ?? string.Empty);

                    // The check flag is cleared before the download starts; ExecuteDownloadUpdate
                    // then reads the _latestUpdateInfo stored a few lines above and sets
                    // IsDownloading, which keeps checking disabled.
                    IsCheckingForUpdates = false;
                    // Calls the method directly rather than going through DownloadUpdateCommand,
                    // so no CanExecute test runs here.
                    ExecuteDownloadUpdate();
                });
            }
            else
            {
                UiDispatcher.BeginInvoke(() =>
                {
                    _latestUpdateInfo = null;
                    OnPropertyChanged(nameof(ReleaseNotesText));
                    OnPropertyChanged(nameof(HasReleaseNotes));
                    UpdateStatusMessage = GetString("About.UpdateUpToDate");
                    IsCheckingForUpdates = false;
                });
            }
        }
        catch (Exception ex)
        {
            // Any exception from the service lands here; the check flag is cleared on the UI
            // thread so the Check button re-enables.
            _logger.LogWarning(ex, "Failed to check for updates from About page");
            UiDispatcher.BeginInvoke(() =>
            {
                _latestUpdateInfo = null;
                OnPropertyChanged(nameof(ReleaseNotesText));
                OnPropertyChanged(nameof(HasReleaseNotes));
                UpdateStatusMessage = GetString("About.UpdateCheckFailed");
                IsCheckingForUpdates = false;
                _notificationService?.AddNotification(
                    GetString("About.UpdateCheckFailedTitle"),
                    GetString("About.UpdateCheckFailed"));
            });
        }
    }

    /// <summary>
    /// Returns without changing state when there is no offer or no download URL. It is reached
    /// straight after a check or through the command, whose predicate needs an offer, no running
    /// download and no finished one.
    /// </summary>
    private async void ExecuteDownloadUpdate()
    {
        if (_latestUpdateInfo is null || string.IsNullOrWhiteSpace(_latestUpdateInfo.DownloadUrl))
        {
            return;
        }

        IsDownloading = true;
        DownloadProgress = 0;
        UpdateStatusMessage = string.Format(GetString("About.Downloading"), "0");

        // Cancelling the earlier token makes an older download still in progress end with
        // OperationCanceledException.
        _downloadCts?.Cancel();
        _downloadCts = new CancellationTokenSource();
        var cancellationToken = _downloadCts.Token;

        var progress = new Progress<(long BytesRead, long TotalBytes)>(p =>
        {
            UiDispatcher.BeginInvoke(() =>
            {
                // The report hops twice, so it can arrive after the download has ended; it then
                // leaves the completion or failure text alone.
                if (!IsDownloading) return;
                // Percentage of bytes read; an unknown or zero total reports 0. For example, 3 MB
                // of 12 MB gives 25.
                var percentage = p.TotalBytes > 0 ? (double)p.BytesRead / p.TotalBytes * 100 : 0;
                DownloadProgress = percentage;
                UpdateStatusMessage = string.Format(GetString("About.Downloading"), percentage.ToString("F0"));
            });
        });

        try
        {
            // A missing checksum is passed as an empty string, never as null.
            var installerPath = await _updateDownloadService.DownloadUpdateAsync(
                _latestUpdateInfo.DownloadUrl,
                _latestUpdateInfo.Checksum ?? string.Empty,
                _latestUpdateInfo.FileSize,
                progress,
                cancellationToken).ConfigureAwait(false);

            // The installer path becomes visible to CanInstallUpdate only on the UI thread,
            // together with the ready flag.
            UiDispatcher.BeginInvoke(() =>
            {
                _downloadedInstallerPath = installerPath;
                IsDownloading = false;
                IsReadyToInstall = true;
                DownloadProgress = 100;
                UpdateStatusMessage = GetString("About.DownloadComplete");
                _notificationService?.AddNotification(
                    GetString("About.UpdateAvailableTitle"),
                    GetString("About.DownloadComplete"));

                // Installation starts as soon as the download completes; on success the
                // application shuts down.
                ExecuteInstallUpdate();
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation only clears the downloading flag and shows the check-failed text, with
            // no log entry and no notification.
            UiDispatcher.BeginInvoke(() =>
            {
                IsDownloading = false;
                UpdateStatusMessage = GetString("About.UpdateCheckFailed");
            });
        }
        catch (Exception ex)
        {
            // Other failures are logged with the URL. The status joins the localized failure text
            // with UpdateInstallerLauncher's user-facing message, and the notification repeats
            // that text.
            _logger.LogWarning(ex, "Failed to download update from {Url}", _latestUpdateInfo.DownloadUrl);
            UiDispatcher.BeginInvoke(() =>
            {
                IsDownloading = false;
                UpdateStatusMessage = GetString("About.DownloadFailed") + ": " + UpdateInstallerLauncher.GetUserFacingError(ex);
                _notificationService?.AddNotification(
                    GetString("About.DownloadFailedTitle"),
                    UpdateStatusMessage);
            });
        }
    }

    /// <summary>
    /// Does nothing unless the stored path is non-blank and the file exists. A null Process is
    /// turned into an exception so it takes the same failure path as a launch error. On success the
    /// shutdown is queued on the application dispatcher, so this call returns before the
    /// application exits.
    /// </summary>
    private void ExecuteInstallUpdate()
    {
        if (string.IsNullOrWhiteSpace(_downloadedInstallerPath) || !File.Exists(_downloadedInstallerPath))
        {
            return;
        }

        try
        {
            var process = Process.Start(UpdateInstallerLauncher.CreateStartInfo(_downloadedInstallerPath));
            if (process is null)
            {
                throw new InvalidOperationException("Installer process did not start.");
            }

            _logger.LogInformation("Update installer started: {Path}", _downloadedInstallerPath);
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                System.Windows.Application.Current.Shutdown(0);
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start downloaded installer {Path}", _downloadedInstallerPath);
            // Keeps the ready state so the Install command stays enabled for another attempt.
            IsReadyToInstall = true;
            UpdateStatusMessage = GetString("About.DownloadFailed") + ": " + UpdateInstallerLauncher.GetUserFacingError(ex);
            _notificationService?.AddNotification(
                GetString("About.DownloadFailedTitle"),
                UpdateStatusMessage);
        }
    }

    /// <summary>
    /// Opens the URL through the shell, so the system's default handler receives it; blank input
    /// and any launch error are silently ignored.
    /// </summary>
    private static void OpenLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    private void ToggleHwidVisibility()
    {
        _isHwidVisible = !_isHwidVisible;
        OnPropertyChanged(nameof(HwidDisplayText));
        OnPropertyChanged(nameof(HwidShowButtonText));
    }

    /// <summary>
    /// Keeps a per-user identifier in a dot-named file under local application data. A stored value
    /// is reused only if it parses as a GUID; otherwise a new one overwrites it, and formatting
    /// with "D" normalizes any accepted form. If a file-system step throws, a random GUID is
    /// returned unsaved, so it differs on each construction.
    /// </summary>
    private static string GetOrCreateHwid()
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var directory = Path.Combine(appData, "ValreDor");
            var hwidFile = Path.Combine(directory, ".hwid");
            Directory.CreateDirectory(directory);

            if (File.Exists(hwidFile) && Guid.TryParse(File.ReadAllText(hwidFile).Trim(), out var existing))
            {
                return existing.ToString("D");
            }

            var hwid = Guid.NewGuid();
            File.WriteAllText(hwidFile, hwid.ToString("D"));
            return hwid.ToString("D");
        }
        catch
        {
            return Guid.NewGuid().ToString("D");
        }
    }

    /// <summary>
    /// Resolution order: a missing executable gives the shipped version marked "not installed";
    /// otherwise the executable's FileVersion, then its ProductVersion, then the sidecar version
    /// file, then the shipped version. Any exception also yields the shipped version.
    /// </summary>
    private static string GetSingBoxVersion()
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var directory = Path.Combine(appData, "ValreDor");
            var singBoxPath = Path.Combine(directory, "sing-box.exe");
            var versionFile = Path.Combine(directory, "sing-box.version");
            if (!File.Exists(singBoxPath))
            {
                return $"Sing-box: {SingBoxCompatibility.ShippedSingBoxVersion} (not installed)";
            }

            var fileVersion = FileVersionInfo.GetVersionInfo(singBoxPath);
            var versionText = fileVersion.FileVersion ?? fileVersion.ProductVersion;
            if (!string.IsNullOrWhiteSpace(versionText))
            {
                return $"Sing-box: {versionText.Trim()}";
            }

            if (File.Exists(versionFile))
            {
                var storedVersion = File.ReadAllText(versionFile).Trim();
                if (!string.IsNullOrWhiteSpace(storedVersion))
                {
                    return $"Sing-box: {storedVersion}";
                }
            }

            return $"Sing-box: {SingBoxCompatibility.ShippedSingBoxVersion}";
        }
        catch
        {
            return $"Sing-box: {SingBoxCompatibility.ShippedSingBoxVersion}";
        }
    }

    /// <summary>
    /// Joins OS description, machine name and architecture; a 64-bit x64 machine named DESK ends in
    /// "DESK_x86_64". If anything throws, only Environment.OSVersion is shown.
    /// </summary>
    private static string BuildDeviceInfo()
    {
        try
        {
            var os = RuntimeInformation.OSDescription?.Trim() ?? Environment.OSVersion.ToString();
            // Reports the OS architecture, not the process one; RuntimeInfo shows the process
            // bitness.
            var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64"
                : Environment.Is64BitOperatingSystem ? "x86_64" : "x86";
            var name = Environment.MachineName;
            return $"{os} {name}_{arch}";
        }
        catch
        {
            return $"{Environment.OSVersion}";
        }
    }

    /// <summary>
    /// The bitness shown is the process's, so a 32-bit process on a 64-bit OS shows "(32-bit)" here
    /// while DeviceInfo shows x86_64.
    /// </summary>
    private static string BuildRuntimeInfo()
    {
        var runtime = RuntimeInformation.FrameworkDescription?.Trim() ?? "Unknown";
        var bits = Environment.Is64BitProcess ? "64-bit" : "32-bit";
        return $"{runtime} ({bits})";
    }
}
