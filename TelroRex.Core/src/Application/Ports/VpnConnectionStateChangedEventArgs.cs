namespace TelroRex.Core.Application.Ports;

public sealed class VpnConnectionStateChangedEventArgs : EventArgs
{
    public VpnConnectionStateChangedEventArgs(VpnConnectionState newState, string? errorMessage = null)
    {
        NewState = newState;
        ErrorMessage = errorMessage;
    }

    public VpnConnectionState NewState { get; }

    /// <summary>
    /// Set when the new state is an error.
    /// </summary>
    public string? ErrorMessage { get; }
}
