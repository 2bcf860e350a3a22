/*
 * Lifecycle states of a VPN connection, exposed through CurrentState.
 */
namespace TelroRex.Core.Application.Ports;

public enum VpnConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error,
}
