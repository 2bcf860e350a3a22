namespace TelroRex.Core.Application.Ports;

/// <summary>
/// User-visible connection mode.
/// </summary>
public enum ConnectionMode
{
    /// <summary>
    /// The mode the user picks; ConnectAsync defaults to Vpn.
    /// </summary>
    Proxy,
    Vpn,
    SmartGameRouting,
}
