/*
 * Flags combine by bitwise OR, so Tcp | UdpConnected is 3.
 */
namespace ValreDor.GameBoost.Shared.Profiles;

[Flags]
public enum GameBoostProtocolFlags
{
    None = 0,
    Tcp = 1 << 0,
    UdpConnected = 1 << 1,
}
