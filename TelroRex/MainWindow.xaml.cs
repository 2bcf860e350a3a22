using System.ComponentModel;
using System.Windows;
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
using TelroRex.Services;
using TelroRex.ViewModels;

namespace TelroRex;

/// <summary>
/// The main window. Closing it hides it to the tray; only <see cref="RequestCloseCompletelyAsync"/>
/// (the tray's Quit) ends the app.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly IVpnConnectionManager _connectionManager;
    private readonly SystemTrayService _trayService;
    private readonly ILogger<MainWindow> _logger;
    private bool _closeCompletely;

    public MainWindow(
        MainViewModel viewModel,
        IVpnConnectionManager connectionManager,
        SystemTrayService trayService,
        ILogger<MainWindow> logger)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _trayService = trayService ?? throw new ArgumentNullException(nameof(trayService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        InitializeComponent();
        DataContext = _viewModel;
        Closing += OnClosing;
    }

    /// <summary>Shows the window from the tray, restored and in front of the others.</summary>
    public void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;

        // Topmost on and off again lifts the window above others without keeping it there.
        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Quits: disconnects a running session (so the system proxy and the engine are restored), then
    /// closes the window and shuts the app down.
    /// </summary>
    public async Task RequestCloseCompletelyAsync()
    {
        if (_closeCompletely)
            return;
        _closeCompletely = true;

        try
        {
            if (_connectionManager.CurrentState != VpnConnectionState.Disconnected)
                await _connectionManager.DisconnectAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to disconnect while quitting");
        }

        _viewModel.Shutdown();
        Close();
        Application.Current.Shutdown();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_closeCompletely)
            return;

        // The close button keeps the app (and the connection) running in the tray.
        e.Cancel = true;
        _trayService.HideToTray();
    }
}
