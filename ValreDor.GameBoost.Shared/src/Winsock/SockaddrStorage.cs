/*
 * Turns a raw 128-byte Winsock socket address into an IPEndPoint: the family field picks a helper,
 * which reads sockaddr_in or sockaddr_in6 fields at fixed byte offsets and converts the port to
 * host order.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace ValreDor.GameBoost.Shared.Winsock;

/// <summary>
/// Size = 128 reserves the whole storage although only Family is declared; the other bytes are
/// reached through byte-span views of the struct.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 128)]
public struct SockaddrStorage
{
    // Enough to hold IPv4 (sockaddr_in) and IPv6 (sockaddr_in6).
    public ushort Family;

    public IPEndPoint? ToEndPoint()
    {
        // Any family other than 2 or 23 yields null, which WfpRedirectContextParser reports as a
        // failed parse.
        return Family switch
        {
            2 => SockaddrHelpers.ToIPEndPointV4(this), // AF_INET
            23 => SockaddrHelpers.ToIPEndPointV6(this), // AF_INET6
            _ => null,
        };
    }
}

internal static class SockaddrHelpers
{
    public static IPEndPoint? ToIPEndPointV4(SockaddrStorage storage)
    {
        // sockaddr_in:
        // u_short sin_family; u_short sin_port; u_long sin_addr; char sin_zero[8];
        var span = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref storage, 1));

        // sin_port is big-endian; on a little-endian host the bytes 0x1F 0x90 read as 0x901F and
        // become 8080 after NetworkToHostOrder.
        ushort port = MemoryMarshal.Read<ushort>(span.Slice(2, 2));
        // IPAddress(long) expects the address in network byte order, so the raw value is passed
        // without swapping.
        uint netAddr = MemoryMarshal.Read<uint>(span.Slice(4, 4));

        var ip = new IPAddress(netAddr);
        var hostPort = (ushort)IPAddress.NetworkToHostOrder((short)port);
        return new IPEndPoint(ip, hostPort);
    }

    public static IPEndPoint? ToIPEndPointV6(SockaddrStorage storage)
    {
        // sockaddr_in6:
        // u_short sin6_family; u_short sin6_port; u_long sin6_flowinfo;
        // IN6_ADDR sin6_addr; u_long sin6_scope_id;
        var span = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref storage, 1));

        ushort port = MemoryMarshal.Read<ushort>(span.Slice(2, 2));
        // Offset 8 skips family, port and the 4-byte flow info; the 16 address bytes are copied
        // into an array for the IPAddress constructor.
        byte[] addr = span.Slice(8, 16).ToArray();
        uint scope = MemoryMarshal.Read<uint>(span.Slice(24, 4));

        var ip = new IPAddress(addr, scopeid: scope);
        var hostPort = (ushort)IPAddress.NetworkToHostOrder((short)port);
        return new IPEndPoint(ip, hostPort);
    }
}
