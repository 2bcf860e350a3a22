namespace TelroRex.Core.Application.Ports;

/// <summary>
/// How a failing connection moves to a fallback server.
/// </summary>
public enum AutoHealMode
{
    Off,
    Suggest,
    Automatic,
}
