/*
 * Exposes connection state, error text, a transport-health subtitle, the proxy address and a
 * disconnect command for binding, all driven by two connection-manager events. State events are
 * queued through UiDispatcher and applied in one step. That step updates the text, re-evaluates
 * the command, refreshes the subtitle and posts a notification that depends on the state
 * remembered from the previous event. Transport-health events are debounced through a 400 ms
 * dispatcher timer, so a burst collapses into one subtitle refresh.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.Ports;
using TelroRex.Services;
using TelroRex.Utilities;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels;

/// <summary>
/// ViewModel for managing VPN connection state.
/// </summary>
public sealed class ConnectionViewModel : ViewModelBase
{
    private readonly IVpnConnectionManager _connectionManager;
    private readonly INotificationService _notificationService;
    private readonly ILogger<ConnectionViewModel> _logger;
    /// <summary>
    /// State from the previous event; it lets a drop from Connected be told apart from other moves
    /// to Disconnected.
    /// </summary>
    private VpnConnectionState _lastState;

    private string _connectionState = "Disconnected";
    public string ConnectionState
    {
        get => _connectionState;
        private set => Set(ref _connectionState, value);
    }

    private string? _errorMessage;
    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => Set(ref _errorMessage, value);
    }

    private string? _transportStatusSubtitle;
    /// <summary>
    /// When connected, describes tunnel health for the current session.
    /// Not shown while disconnecting or disconnected.
    /// </summary>
    public string? TransportStatusSubtitle
    {
        get => _transportStatusSubtitle;
        private set => Set(ref _transportStatusSubtitle, value);
    }

    /// <summary>Refreshes localized text after the UI culture changes.</summary>
    public void OnUiCultureChanged() => RefreshTransportStatusSubtitle();

    public string ProxyAddress => _connectionManager.ProxyAddress;
    public ConnectionStatisticsViewModel Statistics { get; }
    public AsyncRelayCommand DisconnectCommand { get; }

    public ConnectionViewModel(
        IVpnConnectionManager connectionManager,
        ConnectionStatisticsViewModel statistics,
        INotificationService notificationService,
        ILogger<ConnectionViewModel> logger)
    {
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        Statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _connectionManager.StateChanged += OnConnectionStateChanged;
        _connectionManager.TransportHealthChanged += OnTransportHealthChanged;

        DisconnectCommand = new AsyncRelayCommand(ExecuteDisconnectAsync, CanExecuteDisconnect);
    }

    private void OnConnectionStateChanged(object? sender, VpnConnectionStateChangedEventArgs e)
    {
        UiDispatcher.BeginInvoke(() => ApplyStateChanged(e));
    }

    private void OnTransportHealthChanged(object? sender, SessionTransportHealthChangedEventArgs e)
    {
        UiDispatcher.BeginInvoke(ScheduleDebouncedTransportSubtitleRefresh);
    }

    private System.Windows.Threading.DispatcherTimer? _transportHealthDebounceTimer;

    /// <summary>
    /// Every call restarts the 400 ms countdown, so the subtitle refreshes only once events stop
    /// for 400 ms; the timer is created on first use.
    /// </summary>
    private void ScheduleDebouncedTransportSubtitleRefresh()
    {
        if (_transportHealthDebounceTimer == null)
        {
            _transportHealthDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            _transportHealthDebounceTimer.Tick += (_, _) =>
            {
                // Stopped on its tick so it fires once per burst instead of every 400 ms.
                _transportHealthDebounceTimer.Stop();
                RefreshTransportStatusSubtitle();
            };
        }

        _transportHealthDebounceTimer.Stop();
        _transportHealthDebounceTimer.Start();
    }

    private void ApplyStateChanged(VpnConnectionStateChangedEventArgs e)
    {
        // Read before being overwritten, so the notification can see where the transition came
        // from.
        var previousState = _lastState;
        _lastState = e.NewState;
        ConnectionState = e.NewState.ToString();
        // The error text is shown only for Error and cleared on every other state.
        ErrorMessage = e.NewState == VpnConnectionState.Error ? e.ErrorMessage : null;
        // ProxyAddress reads straight from the manager and raises no change of its own, so
        // bindings are told here.
        OnPropertyChanged(nameof(ProxyAddress));
        // CanExecuteDisconnect reads CurrentState, so the command must be re-queried on every
        // transition.
        DisconnectCommand.NotifyCanExecuteChanged();
        RefreshTransportStatusSubtitle();
        PublishConnectionNotification(previousState, e);
    }

    private void RefreshTransportStatusSubtitle()
    {
        // Uses the manager's live state rather than the event, since this also runs from the
        // debounce timer and culture changes.
        if (_connectionManager.CurrentState != VpnConnectionState.Connected)
        {
            TransportStatusSubtitle = null;
            return;
        }

        // Healthy and any unlisted value give null, which hides the subtitle.
        TransportStatusSubtitle = _connectionManager.TransportHealth switch
        {
            SessionTransportHealth.Healthy => null,
            SessionTransportHealth.Suspect => GetString("Status.Transport.Unstable"),
            SessionTransportHealth.Degraded => GetString("Status.Transport.Degraded"),
            SessionTransportHealth.Recovering => GetString("Status.Transport.Recovering"),
            _ => null
        };
    }

    private void PublishConnectionNotification(VpnConnectionState previousState, VpnConnectionStateChangedEventArgs e)
    {
        switch (e.NewState)
        {
            case VpnConnectionState.Connected:
                _notificationService.AddNotification(GetString("Notifications.ConnectionConnectedTitle"), GetString("Notifications.ConnectionConnectedMessage"));
                break;

            // Only a direct Connected to Disconnected move notifies; Error to Disconnected, for
            // example, stays silent because Error already posted its own notice.
            case VpnConnectionState.Disconnected when previousState == VpnConnectionState.Connected:
                _notificationService.AddNotification(GetString("Notifications.ConnectionDisconnectedTitle"), GetString("Notifications.ConnectionDisconnectedMessage"));
                break;

            case VpnConnectionState.Error:
                _notificationService.AddNotification(
                    GetString("Notifications.ConnectionErrorTitle"),
                    string.IsNullOrWhiteSpace(e.ErrorMessage) ? GetString("Notifications.ConnectionErrorFallbackMessage") : e.ErrorMessage);
                break;
        }
    }

    private bool CanExecuteDisconnect()
    {
        // Enabled in every state except Disconnected, including Error, so a failed session can
        // still be torn down.
        return _connectionManager.CurrentState != VpnConnectionState.Disconnected;
    }

    private async Task ExecuteDisconnectAsync()
    {
        try
        {
            await _connectionManager.DisconnectAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Failure is only logged; the displayed state changes only through the manager's
            // StateChanged events.
            _logger.LogError(ex, "Failed to disconnect");
        }
    }
}
