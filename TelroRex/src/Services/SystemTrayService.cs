/*
 * Puts a WinForms notification-area icon and a WPF popup menu in front of a WPF VPN client, and
 * routes the menu's actions to the connection manager, the connect use cases and the main window.
 * Initialize creates the icon once, builds the menu on the UI thread and subscribes to
 * connection-state changes; the culture-change subscription is made in the constructor. Every UI
 * touch goes through RunOnUiThread, and handlers re-check _notifyIcon and _trayMenu inside the
 * marshalled action because quit and Dispose set both to null. SetMainWindow is optional, since
 * the open actions fall back to Application.MainWindow.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.ViewModels;
using TelroRex.Views;
using Microsoft.Extensions.Logging;

namespace TelroRex.Services
{
    /// <summary>
    /// Сервис управления иконкой в системном трее
    /// </summary>
    public sealed class SystemTrayService : IDisposable
    {
        private readonly IVpnConnectionManager _connectionManager;
        private readonly GetAvailableServersUseCase _getServersUseCase;
        private readonly ConnectToServerUseCase _connectUseCase;
        private readonly IUserSettingsProvider _userSettings;
        private readonly ILocalizationManager _localizationManager;
        private readonly ILogger<SystemTrayService> _logger;
        
        /// <summary>
        /// Stays null until Initialize succeeds and becomes null again after quit or Dispose; every
        /// handler treats null as "no tray", which lets the app run without an icon.
        /// </summary>
        private NotifyIcon? _notifyIcon;
        /// <summary>
        /// Built by CreateTrayMenu on the UI thread, so it stays null if no WPF Application existed
        /// when Initialize ran.
        /// </summary>
        private TrayMenuWindow? _trayMenu;
        /// <summary>
        /// When this is null, DoOpen and DoOpenSettings fall back to
        /// Application.Current.MainWindow.
        /// </summary>
        private MainWindow? _mainWindowRef;  // direct ref, no tree-walk needed
        private bool _isDisposed;

        public void SetMainWindow(MainWindow mainWindow) => _mainWindowRef = mainWindow;

        public SystemTrayService(
            IVpnConnectionManager connectionManager,
            GetAvailableServersUseCase getServersUseCase,
            ConnectToServerUseCase connectUseCase,
            IUserSettingsProvider userSettings,
            ILocalizationManager localizationManager,
            ILogger<SystemTrayService> logger)
        {
            // Every dependency is required, so a null argument fails at construction rather than
            // at the first tray action.
            _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            _getServersUseCase = getServersUseCase ?? throw new ArgumentNullException(nameof(getServersUseCase));
            _connectUseCase = connectUseCase ?? throw new ArgumentNullException(nameof(connectUseCase));
            _userSettings = userSettings ?? throw new ArgumentNullException(nameof(userSettings));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Subscribed here rather than in Initialize, so the handler is attached even before
            // the icon exists; OnCultureChanged returns early while _notifyIcon is null. Dispose
            // removes it.
            _localizationManager.CultureChanged += OnCultureChanged;
        }

        /// <summary>
        /// Инициализация иконки в трее
        /// </summary>
        public void Initialize()
        {
            // Once the icon exists, repeated calls return here, so the click, menu and state
            // handlers are never attached twice.
            if (_notifyIcon != null) return;

            _logger.LogDebug("Initializing system tray icon");

            try
            {
                // The path is resolved against the app's base directory; a missing file gives the
                // stock application icon instead of an exception.
                var iconPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Assets", "icons", "logo.ico");

                _notifyIcon = new NotifyIcon
                {
                    Icon = File.Exists(iconPath)
                        ? new Icon(iconPath)
                        : SystemIcons.Application,
                    Text = GetLocalizedString("Tray.AppName") ?? "ValreDor",
                    Visible = true
                };

                // Single clicks toggle the popup menu, and a double-click restores the main
                // window.
                _notifyIcon.MouseClick += OnNotifyIconMouseClick;
                _notifyIcon.DoubleClick += (_, _) => RunOnUiThread(ShowMainWindow);

                // Create WPF tray menu
                RunOnUiThread(CreateTrayMenu);

                // Attached only after the icon and menu exist; if anything above throws, state
                // changes never reach the tray.
                _connectionManager.StateChanged += OnConnectionStateChanged;

                _logger.LogInformation("System tray icon initialized with WPF popup menu");
            }
            catch (BadImageFormatException ex)
            {
                // WinForms runtime (System.Windows.Forms.dll) not found or damaged.
                // Tray icon is optional — app continues without it.
                _logger.LogWarning(ex,
                    "System tray disabled: WinForms runtime not available. " +
                    "App will run without tray icon.");
            }
            catch (TypeLoadException ex)
            {
                _logger.LogWarning(ex,
                    "System tray disabled: WinForms types could not be loaded. " +
                    "App will run without tray icon.");
            }
            catch (Exception ex)
            {
                // Any other failure is logged as an error, but Initialize still returns normally.
                _logger.LogError(ex, "Failed to initialize system tray icon");
                // Not fatal — UI is still usable without tray
            }
        }

        // ------------------------------------------------------------------
        // UI thread helper — marshals action to WPF dispatcher
        // ------------------------------------------------------------------
        private static void RunOnUiThread(Action action)
        {
            // Application.Current is null when no WPF application is running, and the action is
            // then silently dropped.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            // Skip if the dispatcher is shutting down — the action would never run.
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;

            // Runs inline on the UI thread and blocks the caller otherwise; the action always runs
            // synchronously before RunOnUiThread returns, or never.
            if (dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        }

        // ------------------------------------------------------------------
        // Tray menu (WPF popup)
        // ------------------------------------------------------------------
        private void CreateTrayMenu()
        {
            // The menu's events are the one path for every row, so each action runs once.
            _trayMenu = new TrayMenuWindow(_connectionManager);

            // Each lambda discards the sender and event arguments and calls the matching handler.
            _trayMenu.OpenRequested        += (_, _) => DoOpen();
            _trayMenu.SettingsRequested    += (_, _) => DoOpenSettings();
            _trayMenu.ConnectRequested     += (_, _) => OnConnect();
            _trayMenu.DisconnectRequested  += (_, _) => OnDisconnect();
            _trayMenu.QuitRequested        += (_, _) => DoQuit();
        }

        /// <summary>
        /// Looks up the window first from the stored reference, then from Application.MainWindow,
        /// and returns when neither yields a MainWindow.
        /// </summary>
        private void DoOpen()
        {
            // Direct ref is fastest & safest; fallback uses Application.MainWindow
            var w = _mainWindowRef ?? System.Windows.Application.Current.MainWindow as MainWindow;
            if (w is null) return;

            // Let tray menu close and foreground activate.
            // Do not change the ViewModel tab here.
            var timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            timer.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire once; without it, BringToFront would repeat
                // every 150 ms.
                timer.Stop();
                // Exceptions are swallowed so a failed activation does not escape the dispatcher
                // callback.
                try { w.BringToFront(); } catch { }
            };
            timer.Start();
        }

        /// <summary>
        /// Uses the same single-shot, 150 ms idle timer as DoOpen; navigation happens only when the
        /// DataContext is a MainViewModel, and a null command is skipped.
        /// </summary>
        private void DoOpenSettings()
        {
            // Bring the window to front, then navigate the ViewModel to settings
            var w = _mainWindowRef ?? System.Windows.Application.Current.MainWindow as MainWindow;
            if (w is null) return;

            var timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                try
                {
                    w.BringToFront();
                    if (w.DataContext is MainViewModel vm)
                        vm.NavigateToSettingsCommand?.Execute(null);
                }
                catch { }
            };
            timer.Start();
        }

        /// <summary>
        /// Tears down in a fixed order: menu, then icon, then the application. Each step has its
        /// own try/finally, so a failure in one still clears its field and the next step still
        /// runs.
        /// </summary>
        private void DoQuit()
        {
            RunOnUiThread(() =>
            {
                try
                {
                    _trayMenu?.Cleanup();
                    _trayMenu?.Close();
                }
                catch { }
                finally
                {
                    _trayMenu = null;
                }

                try
                {
                    if (_notifyIcon != null)
                    {
                        // Hiding before Dispose removes the icon from the notification area at
                        // once.
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                    }
                }
                catch { }
                finally
                {
                    _notifyIcon = null;
                }

                // A MainWindow gets to run its own close sequence, and the returned task is
                // discarded without being awaited. Otherwise the application is shut down
                // directly.
                if (System.Windows.Application.Current.MainWindow is MainWindow mw)
                    _ = mw.RequestCloseCompletelyAsync();
                else
                    System.Windows.Application.Current.Shutdown();
            });
        }

        private void OnNotifyIconMouseClick(object? sender, MouseEventArgs e)
        {
            // Only left and right clicks toggle the tray menu
            if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right) return;
            RunOnUiThread(() =>
            {
                // The menu is null if it was never created or after quit.
                if (_trayMenu is null) return;
                if (_trayMenu.IsVisible) _trayMenu.Hide();
                else _trayMenu.ShowAtTray();
            });
        }

        private void OnConnectionStateChanged(object? sender, VpnConnectionStateChangedEventArgs e)
        {
            // The early check avoids a dispatcher round trip; the check inside is still needed
            // because quit or Dispose may clear the field before the marshalled action runs.
            if (_notifyIcon is null) return;

            RunOnUiThread(() =>
            {
                if (_notifyIcon is null) return;
                // Any state not listed here, such as Disconnected, falls to the last arm.
                // OnCultureChanged repeats this mapping, so both must change together.
                _notifyIcon.Text = e.NewState switch
                {
                    VpnConnectionState.Connected    => GetLocalizedString("Tray.StatusConnected")    ?? "ValreDor - Connected",
                    VpnConnectionState.Connecting   => GetLocalizedString("Tray.StatusConnecting")   ?? "ValreDor - Connecting...",
                    VpnConnectionState.Disconnecting => GetLocalizedString("Tray.StatusDisconnecting") ?? "ValreDor - Disconnecting...",
                    VpnConnectionState.Error        => GetLocalizedString("Tray.StatusError")        ?? "ValreDor - Error",
                    _                               => GetLocalizedString("Tray.StatusDisconnected") ?? "ValreDor - Disconnected"
                };

                // A balloon appears only for Connected (3 s) and Error (5 s). For errors, the
                // message from the event takes precedence over the localized text.
                if (e.NewState == VpnConnectionState.Connected)
                    _notifyIcon.ShowBalloonTip(3000,
                        GetLocalizedString("Tray.AppName") ?? "ValreDor",
                        GetLocalizedString("Tray.ConnectedSuccessfully") ?? "Connected successfully",
                        ToolTipIcon.Info);
                else if (e.NewState == VpnConnectionState.Error)
                    _notifyIcon.ShowBalloonTip(5000,
                        GetLocalizedString("Tray.AppName") ?? "ValreDor",
                        e.ErrorMessage ?? GetLocalizedString("Tray.ConnectionError") ?? "Connection error",
                        ToolTipIcon.Error);
            });
        }

        /// <summary>
        /// This is async void because it is started from a menu event lambda. Every exception is
        /// caught inside, so none escapes to the synchronization context.
        /// </summary>
        private async void OnConnect()
        {
            _logger.LogDebug("Connect requested from tray");
            // A connect starts only from Disconnected; in Connecting, Error or any other state,
            // the click is ignored.
            if (_connectionManager.CurrentState != VpnConnectionState.Disconnected) return;
            try
            {
                // ConfigureAwait(false) resumes off the UI thread, so every UI touch after this
                // point must go through RunOnUiThread.
                var servers = await _getServersUseCase.ExecuteAsync().ConfigureAwait(false);
                // Servers without a ping sort last through int.MaxValue. For example, pings of 40,
                // null and 25 pick the 25 ms server; if every ping is null, OrderBy keeps list
                // order and the first server wins. An empty list gives null.
                var best = servers.OrderBy(s => s.PingMilliseconds ?? int.MaxValue).FirstOrDefault();
                if (best is null) { RunOnUiThread(ShowMainWindow); return; }

                // Proxy mode is always forced on here. Policy, domains and the per-site flags come
                // from the user's saved settings.
                var options = new ConnectionOptions
                {
                    IsProxyMode       = true,
                    ProxyModePolicy   = _userSettings.ProxyModePolicy,
                    ProxyDomains      = _userSettings.ProxyDomains,
                    ProxyYouTube      = _userSettings.ProxyYouTube,
                    ProxyTwitch       = _userSettings.ProxyTwitch,
                };
                var result = await _connectUseCase.ExecuteAsync(best, options).ConfigureAwait(false);
                // A failed result only opens the main window; the reason is not shown by the tray.
                if (!result.IsSuccess) RunOnUiThread(ShowMainWindow);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Tray connect failed");
                RunOnUiThread(ShowMainWindow);
            }
        }

        /// <summary>
        /// Any state other than Disconnected, including Connecting, triggers a disconnect. Failures
        /// are logged and not surfaced to the user.
        /// </summary>
        private async void OnDisconnect()
        {
            _logger.LogDebug("Disconnect requested from tray");
            if (_connectionManager.CurrentState == VpnConnectionState.Disconnected) return;
            try { await _connectionManager.DisconnectAsync().ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogError(ex, "Failed to disconnect from tray"); }
        }

        /// <summary>
        /// Resolves the window only through Application.MainWindow, not _mainWindowRef. BeginInvoke
        /// queues the activation at idle priority and returns at once. Every caller reaches it
        /// through RunOnUiThread, which has already checked that Application.Current exists.
        /// </summary>
        private static void ShowMainWindow()
        {
            if (System.Windows.Application.Current.MainWindow is MainWindow main)
            {
                // Restore from tray — does NOT change the active tab.
                main.Dispatcher.BeginInvoke(
                    () => main.BringToFront(),
                    DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Скрывает окно в трей
        /// </summary>
        public void HideToTray()
        {
            // Marshalled so it can be called from any thread; the window is hidden before the
            // balloon appears.
            RunOnUiThread(() =>
            {
                System.Windows.Application.Current.MainWindow?.Hide();
                NotifyMinimizedToTray();
            });
        }

        /// <summary>
        /// Shows a balloon tip about an available update (called once on startup).
        /// </summary>
        public void NotifyUpdateAvailable(string version)
        {
            // The localized text is used as a format string with the version at {0}. A blank
            // version leaves the text unformatted, and a FormatException from malformed text is
            // swallowed by the empty catch.
            try
            {
                var title = GetLocalizedString("Tray.AppName") ?? "ValreDor";
                var text = GetLocalizedString("About.UpdateAvailable") ?? "Update available";
                if (!string.IsNullOrWhiteSpace(version))
                    text = string.Format(text, version);
                _notifyIcon?.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows a notification as a balloon tip (used while the main window is hidden).
        /// </summary>
        public void ShowBalloon(string title, string text)
        {
            try
            {
                // Does nothing when there is no icon.
                _notifyIcon?.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
            }
            catch { /* Ignore tray notification issues */ }
        }

        /// <summary>
        /// Показывает уведомление о сворачивании в трей
        /// </summary>
        public void NotifyMinimizedToTray()
        {
            try
            {
                // Shown for 2 s, shorter than the 5 s used for errors and updates.
                _notifyIcon?.ShowBalloonTip(
                    2000,
                    GetLocalizedString("Tray.AppName") ?? "ValreDor",
                    GetLocalizedString("Tray.MinimizedToTray") ?? "Application minimized to tray",
                    ToolTipIcon.Info);
            }
            catch { /* Ignore tray notification issues */ }
        }

        #region Localization

        /// <summary>
        /// Reads the manager's current state, because a culture change carries no connection state
        /// of its own.
        /// </summary>
        private void OnCultureChanged(object? sender, EventArgs e)
        {
            if (_notifyIcon == null) return;

            RunOnUiThread(() =>
            {
                if (_notifyIcon == null) return;

                var state = _connectionManager.CurrentState;
                _notifyIcon.Text = state switch
                {
                    VpnConnectionState.Connected => GetLocalizedString("Tray.StatusConnected") ?? "ValreDor - Connected",
                    VpnConnectionState.Connecting => GetLocalizedString("Tray.StatusConnecting") ?? "ValreDor - Connecting...",
                    VpnConnectionState.Disconnecting => GetLocalizedString("Tray.StatusDisconnecting") ?? "ValreDor - Disconnecting...",
                    VpnConnectionState.Error => GetLocalizedString("Tray.StatusError") ?? "ValreDor - Error",
                    _ => GetLocalizedString("Tray.StatusDisconnected") ?? "ValreDor - Disconnected"
                };
            });
        }

        /// <summary>
        /// Returns null when there is no application, the key is missing or the value is not a
        /// string. Every caller supplies an English fallback with ??.
        /// </summary>
        private static string? GetLocalizedString(string key)
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app?.Resources.Contains(key) == true)
                    return app.Resources[key] as string;
            }
            catch { /* Ignore resource lookup failures */ }
            return null;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Unsubscribes first so no state or culture handler runs during teardown, then closes the
        /// menu and disposes the icon, each in its own catch. After DoQuit, both fields are already
        /// null and only the unsubscription does anything.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;

            try
            {
                _connectionManager.StateChanged -= OnConnectionStateChanged;
                _localizationManager.CultureChanged -= OnCultureChanged;

                if (_trayMenu != null)
                {
                    try { _trayMenu.Cleanup(); _trayMenu.Close(); } catch { }
                    _trayMenu = null;
                }

                if (_notifyIcon != null)
                {
                    try { _notifyIcon.Visible = false; _notifyIcon.Dispose(); } catch { }
                    _notifyIcon = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "System tray dispose error");
            }

            // Set even when teardown threw, so a second call returns at the guard.
            _isDisposed = true;
            _logger.LogDebug("System tray service disposed");
        }

        #endregion
    }
}
