/*
 * Backs the connection settings tab, which holds three kinds of state. The kill switch,
 * auto-connect and streaming proxy toggles read and write the user settings provider directly and
 * save on each change. Adblock and DNS Shield are kept in two fields that are mirrored into the
 * user settings. Changes to them are saved to the user preferences backend without waiting, and
 * they roll back to the previous value if that save fails. LoadConnectionPrefsCommand pulls their
 * server values through the same setters. Cache clearing and log viewing work on folders under the
 * local application data directory, and the shown log text is either the newest log file or a
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.Ports;
using TelroRex.Services;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels.Settings;

/// <summary>
/// Connection settings tab: general preferences, Adblock/DNS Shield, cache and log tools.
/// </summary>
public sealed class ConnectionSettingsViewModel : ViewModelBase
{
    private readonly IUserSettingsProvider _userSettings;
    private readonly IUserPreferencesRepository _userPreferences;
    private readonly ILocalizationManager _localizationManager;
    /// <summary>
    /// Optional. When it is absent, the streaming proxy toggles only save their setting.
    /// </summary>
    private readonly IProxyStreamingReconnectService? _proxyStreamingReconnect;
    private readonly ILogger<ConnectionSettingsViewModel> _logger;

    private bool _isConnectionPrefsLoading;
    private string? _connectionPrefsError;
    /// <summary>
    /// Null until logs are viewed; DisplayLogContent turns null into the placeholder text.
    /// </summary>
    private string? _logContent;

    /// <summary>
    /// Adblock and DNS Shield start enabled until the server's values are loaded; when loading
    /// fails, the switches stored in the user settings are shown instead.
    /// </summary>
    private bool _isAdblockEnabled = true;
    private bool _isDnsShieldEnabled = true;

    public ConnectionSettingsViewModel(
        IUserSettingsProvider userSettings,
        IUserPreferencesRepository userPreferences,
        ILocalizationManager localizationManager,
        ILogger<ConnectionSettingsViewModel> logger,
        IProxyStreamingReconnectService? proxyStreamingReconnect = null)
    {
        _userSettings = userSettings ?? throw new ArgumentNullException(nameof(userSettings));
        _userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
        _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
        _proxyStreamingReconnect = proxyStreamingReconnect;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        LoadConnectionPrefsCommand = new AsyncRelayCommand(ExecuteLoadConnectionPrefsAsync);
        ClearCacheCommand = new RelayCommand(ExecuteClearCache);
        ViewLogsCommand = new RelayCommand(ExecuteViewLogs);

        // Re-render the log placeholder when the user switches languages.
        _localizationManager.CultureChanged += (_, _) => OnPropertyChanged(nameof(DisplayLogContent));
    }

    public IAsyncRelayCommand LoadConnectionPrefsCommand { get; }
    public ICommand ClearCacheCommand { get; }
    public ICommand ViewLogsCommand { get; }

    /// <summary>
    /// Kill Switch preference. Persisted synchronously via the user settings provider.
    /// </summary>
    public bool IsKillSwitchEnabled
    {
        get => _userSettings.KillSwitchEnabled;
        set
        {
            // An unchanged value returns before Save, so rebinding the same value writes nothing
            // and raises no notification.
            if (_userSettings.KillSwitchEnabled == value)
            {
                return;
            }

            _userSettings.KillSwitchEnabled = value;
            _userSettings.Save();
            OnPropertyChanged(nameof(IsKillSwitchEnabled));
        }
    }

    /// <summary>
    /// Uses the same write-through pattern as the kill switch: equal values are ignored, and a
    /// change is saved at once and then announced.
    /// </summary>
    public bool AutoConnectOnUntrustedWifi
    {
        get => _userSettings.AutoConnectOnUntrustedWifi;
        set
        {
            if (_userSettings.AutoConnectOnUntrustedWifi == value)
            {
                return;
            }

            _userSettings.AutoConnectOnUntrustedWifi = value;
            _userSettings.Save();
            OnPropertyChanged(nameof(AutoConnectOnUntrustedWifi));
        }
    }

    public bool AutoConnectOnStartup
    {
        get => _userSettings.AutoConnectOnStartup;
        set
        {
            if (_userSettings.AutoConnectOnStartup == value)
            {
                return;
            }

            _userSettings.AutoConnectOnStartup = value;
            _userSettings.Save();
            OnPropertyChanged(nameof(AutoConnectOnStartup));
        }
    }

    public bool ProxyYouTube
    {
        get => _userSettings.ProxyYouTube;
        set
        {
            if (_userSettings.ProxyYouTube == value)
            {
                return;
            }

            _userSettings.ProxyYouTube = value;
            _userSettings.Save();
            OnPropertyChanged(nameof(ProxyYouTube));
            // After a streaming toggle changes, the reconnect service is asked to reconnect; the
            // call is skipped when no service was injected.
            _proxyStreamingReconnect?.RequestReconnectIfNeeded();
        }
    }

    public bool ProxyTwitch
    {
        get => _userSettings.ProxyTwitch;
        set
        {
            if (_userSettings.ProxyTwitch == value)
            {
                return;
            }

            _userSettings.ProxyTwitch = value;
            _userSettings.Save();
            OnPropertyChanged(nameof(ProxyTwitch));
            _proxyStreamingReconnect?.RequestReconnectIfNeeded();
        }
    }

    public bool IsConnectionPrefsLoading
    {
        get => _isConnectionPrefsLoading;
        private set => Set(ref _isConnectionPrefsLoading, value);
    }

    public string? ConnectionPrefsError
    {
        get => _connectionPrefsError;
        private set => Set(ref _connectionPrefsError, value);
    }

    public bool IsAdblockEnabled
    {
        get => _isAdblockEnabled;
        set
        {
            // The engine reads the same switch from the user settings, so it is stored there
            // first, also when the loaded value matches the current one.
            _userSettings.AdblockEnabled = value;
            _userSettings.Save();
            // Equal values stop here after the local save, so no backend save runs and no change
            // notification is raised.
            if (_isAdblockEnabled == value)
            {
                return;
            }

            // Kept so PersistAdblockAsync can roll back to it if the backend save fails.
            bool previous = _isAdblockEnabled;
            _isAdblockEnabled = value;
            OnPropertyChanged(nameof(IsAdblockEnabled));
            // Not awaited: the setter returns at once, and the UI shows the new value while the
            // save runs. PersistAdblockAsync catches its own exceptions, so discarding the task
            // loses no error.
            _ = PersistAdblockAsync(value, previous);
        }
    }

    public bool IsDnsShieldEnabled
    {
        get => _isDnsShieldEnabled;
        set
        {
            // The engine reads the same switch from the user settings, so it is stored there
            // first, also when the loaded value matches the current one.
            _userSettings.DnsShieldEnabled = value;
            _userSettings.Save();
            if (_isDnsShieldEnabled == value)
            {
                return;
            }

            // Kept so PersistDnsShieldAsync can roll back to it if the backend save fails.
            bool previous = _isDnsShieldEnabled;
            _isDnsShieldEnabled = value;
            OnPropertyChanged(nameof(IsDnsShieldEnabled));
            // Not awaited, for the same reason as the Adblock save; failures are handled inside
            // PersistDnsShieldAsync.
            _ = PersistDnsShieldAsync(value, previous);
        }
    }

    public string? LogContent
    {
        get => _logContent;
        private set
        {
            // DisplayLogContent is raised only when Set reports that the value actually changed.
            if (Set(ref _logContent, value))
            {
                OnPropertyChanged(nameof(DisplayLogContent));
            }
        }
    }

    /// <summary>
    /// Resolved log text for the UI: actual log content, or a localized placeholder.
    /// </summary>
    public string DisplayLogContent => _logContent ?? GetString("Settings.LogPlaceholder")!;

    private async Task ExecuteLoadConnectionPrefsAsync()
    {
        try
        {
            IsConnectionPrefsLoading = true;
            ConnectionPrefsError = null;
            // The two reads run one after the other, and the fields are assigned only after both
            // succeed, so a failure in either one sends both switches to the fallback below.
            bool adblock = await _userPreferences.GetAdblockEnabledAsync().ConfigureAwait(true);
            bool dns = await _userPreferences.GetDnsShieldEnabledAsync().ConfigureAwait(true);
            // Going through the setters stores the server values in the user settings. A value
            // that differs from the field also raises a notification and starts a backend save of
            // that same value. For example, with the field true and the server returning false,
            // the settings are saved as false, the change is announced and
            // SetAdblockEnabledAsync(false) runs.
            IsAdblockEnabled = adblock;
            IsDnsShieldEnabled = dns;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Adblock/DNS API unavailable, using the stored switches");
            // The fields take the switches stored in the user settings directly, not through the
            // setters, so a failed read saves nothing over the user's choice.
            _isAdblockEnabled = _userSettings.AdblockEnabled;
            _isDnsShieldEnabled = _userSettings.DnsShieldEnabled;
            OnPropertyChanged(nameof(IsAdblockEnabled));
            OnPropertyChanged(nameof(IsDnsShieldEnabled));
            // Falls back to the English text when the localized lookup yields null.
            ConnectionPrefsError = GetString("Settings.PrefsLoadFailed")
                ?? "Could not load Adblock/DNS from server. Using the stored switches.";
        }
        finally
        {
            IsConnectionPrefsLoading = false;
        }
    }

    private async Task PersistAdblockAsync(bool value, bool previous)
    {
        try
        {
            // Cleared at the start so an older save error disappears once a new attempt begins.
            ConnectionPrefsError = null;
            await _userPreferences.SetAdblockEnabledAsync(value).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set adblock preference");
            ConnectionPrefsError = "Failed to save Adblock: " + ex.Message;
            // The rollback writes the field (and the stored switch) directly instead of going
            // through the setter, so it does not start another backend save.
            _isAdblockEnabled = _userSettings.AdblockEnabled = previous;
            _userSettings.Save();
            OnPropertyChanged(nameof(IsAdblockEnabled));
        }
    }

    private async Task PersistDnsShieldAsync(bool value, bool previous)
    {
        try
        {
            ConnectionPrefsError = null;
            await _userPreferences.SetDnsShieldEnabledAsync(value).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set DNS Shield preference");
            ConnectionPrefsError = "Failed to save DNS Shield: " + ex.Message;
            // Uses the same direct rollback as the Adblock save, restoring both the field and the
            // stored switch without another backend call.
            _isDnsShieldEnabled = _userSettings.DnsShieldEnabled = previous;
            _userSettings.Save();
            OnPropertyChanged(nameof(IsDnsShieldEnabled));
        }
    }

    private void ExecuteClearCache()
    {
        try
        {
            // The cache is the TelroRex\Cache folder under local application data; if the folder
            // is missing, nothing is done.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string cachePath = Path.Combine(appData, "TelroRex", "Cache");
            if (Directory.Exists(cachePath))
            {
                // The recursive delete removes all files and subfolders. Failures, such as a file
                // still in use, are only logged and never shown to the user.
                Directory.Delete(cachePath, true);
                _logger.LogInformation("Cache cleared");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear cache");
        }
    }

    private void ExecuteViewLogs()
    {
        try
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string logPath = Path.Combine(appData, "TelroRex", "Logs");
            if (!Directory.Exists(logPath))
            {
                // A missing folder puts a message into LogContent, so text from an earlier view is
                // replaced.
                LogContent = GetString("Settings.LogsDirectoryNotFound");
                return;
            }

            // GetFiles with only a pattern searches the top folder alone, so only *.log files
            // directly in Logs are considered. The one with the latest creation time is chosen.
            IEnumerable<string> latestLog = Directory
                .GetFiles(logPath, "*.log")
                .OrderByDescending(f => new FileInfo(f).CreationTime)
                .Take(1);
            // A folder that has no .log files yields the NoLogFiles message instead of file text.
            LogContent = latestLog.Any()
                ? ReadSharedText(latestLog.First())
                : GetString("Settings.NoLogFiles");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to view logs");
            // The exception message fills the {0} placeholder of the error template.
            LogContent = string.Format(GetString("Settings.ErrorLoadingLogs")!, ex.Message);
        }
    }

    /// <summary>
    /// Reads a log file that the logger still holds open for writing (File.ReadAllText would be
    /// refused with a sharing violation).
    /// </summary>
    private static string ReadSharedText(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
