/*
 * A borderless tray popup that shows the VPN connection state and offers connect, disconnect,
 * open, settings and quit actions. The constructor subscribes to the connection manager's
 * StateChanged, the localization CultureChanged and its own Deactivated event, and Cleanup removes
 * all three, so it should run before the window is dropped. ShowAtTray refreshes the state and
 * texts, places the window next to the taskbar, then shows and activates it. Clicking elsewhere
 * hides it on an idle dispatcher pass. Each action hides the window first, then raises its event,
 * and open, settings and quit also run an optional constructor callback.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TelroRex.Core.Application.Ports;
using TelroRex.Services;
using TelroRex.ViewModels;

namespace TelroRex.Views;

public partial class TrayMenuWindow : Window
{
    private readonly IVpnConnectionManager _connectionManager;
    private readonly Action? _onOpen;
    private readonly Action? _onSettings;
    private readonly Action? _onQuit;
    /// <summary>
    /// Set when an action hides the window and cleared by ShowAtTray; it stops the deferred
    /// deactivation check from hiding a window that is already being dismissed.
    /// </summary>
    private bool _dismissing;

    public event EventHandler? OpenRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? ConnectRequested;
    public event EventHandler? DisconnectRequested;
    public event EventHandler? QuitRequested;

    public TrayMenuWindow(
        IVpnConnectionManager connectionManager,
        Action? onOpen = null,
        Action? onSettings = null,
        Action? onQuit = null)
    {
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _onOpen = onOpen;
        _onSettings = onSettings;
        _onQuit = onQuit;

        InitializeComponent();

        _connectionManager.StateChanged += OnConnectionStateChanged;
        LocalizationManager.CultureChanged += OnCultureChanged;

        Deactivated += OnWindowDeactivated;
    }

    public void ShowAtTray()
    {
        _dismissing = false;
        UpdateState();
        UpdateLocalizedTexts();
        PositionNearTray();
        Show();
        Activate();
    }

    private void PositionNearTray()
    {
        var workArea = SystemParameters.WorkArea;

        // Measuring and arranging before Show gives ActualWidth and ActualHeight values; if layout
        // still yields zero, fixed 292 by 350 sizes are used.
        Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Arrange(new Rect(DesiredSize));

        var windowWidth = ActualWidth > 0 ? ActualWidth : 292;
        var windowHeight = ActualHeight > 0 ? ActualHeight : 350;

        // The window sits in the corner next to the taskbar; e.g. a work area whose Right is 1920
        // with a 292-wide window gives Left 1628.
        switch (GetTaskbarPosition())
        {
            case TaskbarPosition.Top:
                Left = workArea.Right - windowWidth;
                Top = workArea.Top;
                break;
            case TaskbarPosition.Left:
                Left = workArea.Left;
                Top = workArea.Bottom - windowHeight;
                break;
            case TaskbarPosition.Right:
                Left = workArea.Right - windowWidth;
                Top = workArea.Bottom - windowHeight;
                break;
            default:
                Left = workArea.Right - windowWidth;
                Top = workArea.Bottom - windowHeight;
                break;
        }
    }

    private enum TaskbarPosition
    {
        Bottom,
        Top,
        Left,
        Right
    }

    /// <summary>
    /// The taskbar side is inferred from how the work area is shrunk. On a 1920x1080 screen with a
    /// bottom taskbar the work area is 0,0,1920,1040: Top and Left are 0 and Width equals 1920, so
    /// only the height changed, and that is not checked, so the result is Bottom. A right taskbar
    /// leaves Width at 1860, which is less than 1920.
    /// </summary>
    private static TaskbarPosition GetTaskbarPosition()
    {
        var primary = SystemParameters.PrimaryScreenWidth;
        var work = SystemParameters.WorkArea;

        if (work.Top > 0) return TaskbarPosition.Top;
        if (work.Left > 0) return TaskbarPosition.Left;
        if (work.Width < primary) return TaskbarPosition.Right;

        return TaskbarPosition.Bottom;
    }

    /// <summary>
    /// The status text reuses the dot's brush, so the two colors always match. In Error the connect
    /// row stays visible but is dimmed and ignores clicks. While Connecting or Disconnecting the
    /// disconnect row is shown dimmed and ignores clicks.
    /// </summary>
    public void UpdateState()
    {
        var state = _connectionManager.CurrentState;

        StatusDot.Fill = state switch
        {
            VpnConnectionState.Connected => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
            VpnConnectionState.Connecting => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
            VpnConnectionState.Disconnecting => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
            VpnConnectionState.Error => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
            _ => new SolidColorBrush(Color.FromRgb(107, 114, 128))
        };

        StatusText.Text = state switch
        {
            VpnConnectionState.Connected => GetLocalized("Tray.Connected") ?? "Connected",
            VpnConnectionState.Connecting => GetLocalized("Tray.Connecting") ?? "Connecting...",
            VpnConnectionState.Disconnecting => GetLocalized("Tray.Disconnecting") ?? "Disconnecting...",
            VpnConnectionState.Error => GetLocalized("Tray.Error") ?? "Error",
            _ => GetLocalized("Tray.Disconnected") ?? "Disconnected"
        };

        StatusText.Foreground = StatusDot.Fill;

        UpdateServerName();

        if (state == VpnConnectionState.Disconnected || state == VpnConnectionState.Error)
        {
            ConnectRow.Visibility = Visibility.Visible;
            ConnectRow.IsHitTestVisible = state == VpnConnectionState.Disconnected;
            ConnectRow.Opacity = state == VpnConnectionState.Disconnected ? 1.0 : 0.5;

            DisconnectRow.Visibility = Visibility.Collapsed;
        }
        else
        {
            ConnectRow.Visibility = Visibility.Collapsed;

            DisconnectRow.Visibility = Visibility.Visible;
            DisconnectRow.IsHitTestVisible = state == VpnConnectionState.Connected;
            DisconnectRow.Opacity = state == VpnConnectionState.Connected ? 1.0 : 0.5;
        }
    }

    /// <summary>
    /// async void runs without being awaited, and ConfigureAwait(true) resumes on the UI thread so
    /// ServerNameText can be changed. A state other than Connected, a blank name or any exception,
    /// including a null stats object, leaves the text collapsed.
    /// </summary>
    private async void UpdateServerName()
    {
        try
        {
            if (_connectionManager.CurrentState == VpnConnectionState.Connected)
            {
                var stats = await _connectionManager.GetStatisticsAsync().ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(stats.ServerName))
                {
                    ServerNameText.Text = stats.ServerName;
                    ServerNameText.Visibility = Visibility.Visible;
                    return;
                }
            }
        }
        catch
        {
        }

        ServerNameText.Visibility = Visibility.Collapsed;
    }

    private void UpdateLocalizedTexts()
    {
        StatusHeader.Text = GetLocalized("Tray.StatusHeader") ?? "Connection";
        ConnectText.Text = GetLocalized("Tray.QuickConnect") ?? "Quick Connect";
        DisconnectText.Text = GetLocalized("Tray.Disconnect") ?? "Disconnect";
        OpenText.Text = GetLocalized("Tray.OpenApp") ?? "Open ValreDor";
        SettingsText.Text = GetLocalized("Tray.Settings") ?? "Settings";
        QuitText.Text = GetLocalized("Tray.Quit") ?? "Quit";
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Fades the window in over 120 ms with an ease-out curve when it loads.
        var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(OpacityProperty, anim);
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        // Deferring to ContextIdle lets focus changes settle, so the window is not hidden if it
        // has become active again, is already hidden, or an action is already dismissing it.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_dismissing && IsVisible && !IsActive)
            {
                Hide();
            }
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// The fallback runs when the event has no subscribers or when a subscriber throws; with a null
    /// fallback, the exception is simply swallowed.
    /// </summary>
    private void DismissAndInvoke(EventHandler? handler, Action? fallback)
    {
        _dismissing = true;
        Hide();

        if (handler != null)
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch
            {
                fallback?.Invoke();
            }
        }
        else
        {
            fallback?.Invoke();
        }
    }

    private void OnConnectClick(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops the mouse event from routing any further.
        e.Handled = true;
        DismissAndInvoke(ConnectRequested, null);
    }

    private void OnDisconnectClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        DismissAndInvoke(DisconnectRequested, null);
    }

    private void OnOpenClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _dismissing = true;
        Hide();
        // Exceptions from the callback are swallowed, so the OpenRequested event is still raised;
        // when both are set, both run.
        try
        {
            _onOpen?.Invoke();
        }
        catch
        {
        }
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnSettingsClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _dismissing = true;
        Hide();
        try
        {
            _onSettings?.Invoke();
        }
        catch
        {
        }
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnQuitClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _dismissing = true;
        Hide();
        try
        {
            _onQuit?.Invoke();
        }
        catch
        {
        }
        QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Brings the main window forward only when it is a MainWindow instance; otherwise it does
    /// nothing.
    /// </summary>
    private static void FallbackOpen()
    {
        if (System.Windows.Application.Current.MainWindow is MainWindow mw)
        {
            mw.BringToFront();
        }
    }

    private static void FallbackSettings()
    {
        FallbackOpen();
        // Opens the main window first, then asks its view model to go to settings, if that
        // DataContext is a MainViewModel.
        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel vm)
        {
            vm.NavigateToSettingsCommand?.Execute(null);
        }
    }

    private static void FallbackQuit()
    {
        if (System.Windows.Application.Current.MainWindow is MainWindow mw)
        {
            // The returned task is discarded, so this method does not wait for the close to
            // finish.
            _ = mw.RequestCloseCompletelyAsync();
        }
        else
        {
            System.Windows.Application.Current.Shutdown();
        }
    }

    private void OnConnectionStateChanged(object? sender, VpnConnectionStateChangedEventArgs e)
    {
        // Invoke moves the work onto the UI thread, because StateChanged may be raised on another
        // thread. While hidden the update is skipped, since ShowAtTray refreshes everything
        // anyway.
        Dispatcher.Invoke(() =>
        {
            if (IsVisible)
                UpdateState();
        });
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        // Texts are refreshed before UpdateState, which also reads localized strings for the
        // status line.
        Dispatcher.Invoke(() =>
        {
            if (IsVisible)
            {
                UpdateLocalizedTexts();
                UpdateState();
            }
        });
    }

    /// <summary>
    /// Returns null when there is no application, the key is missing, the resource is not a string
    /// or the lookup throws, so callers fall back to their English literals.
    /// </summary>
    private static string? GetLocalized(string key)
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app?.Resources.Contains(key) == true)
            {
                return app.Resources[key] as string;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Undoes every subscription made in the constructor; without it, the connection manager and
    /// the static culture event would keep this window alive.
    /// </summary>
    public void Cleanup()
    {
        _connectionManager.StateChanged -= OnConnectionStateChanged;
        LocalizationManager.CultureChanged -= OnCultureChanged;
        Deactivated -= OnWindowDeactivated;
    }
}
