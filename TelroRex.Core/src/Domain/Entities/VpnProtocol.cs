/*
 * Lists the five VPN protocols the client distinguishes between.
 */
namespace TelroRex.Core.Domain.Entities;

public enum VpnProtocol
{
    Hysteria2,
    Tuic,
    Vless,
    Shadowsocks,
    Srsp
}
