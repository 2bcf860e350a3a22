/*
 * Finds the processes that own an IPv4 UDP endpoint or TCP listener on a given local port, using
 * the Windows IP helper extended table calls. Find reads the UDP table and then the TCP table into
 * one shared list. Each read makes a first call to learn the buffer size and a second call to fill
 * it, then parses fixed-size rows. Describe turns the results into a single line of text.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace TelroRex.Core.Infrastructure.Windows;

/// <summary>A UDP/TCP endpoint bound to a local port, with the owning process.</summary>
public sealed record LocalPortOwner(
    string Protocol,
    IPAddress Address,
    int Port,
    int ProcessId,
    string ProcessName);

/// <summary>
/// Lists who is bound to a local IPv4 port (UDP endpoints and TCP listeners),
/// with the owning process.
/// </summary>
public static class LocalPortOwners
{
    private const int AfInet = 2;
    private const int UdpTableOwnerPid = 1;
    private const int TcpTableOwnerPidListener = 3;
    private const uint ErrorInsufficientBuffer = 122;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

    public static IReadOnlyList<LocalPortOwner> Find(int port)
    {
        var owners = new List<LocalPortOwner>();
        try
        {
            // UDP rows are added before TCP rows. If either read throws, the rows collected up to
            // that point are still returned.
            ReadTable(isUdp: true, port, owners);
            ReadTable(isUdp: false, port, owners);
        }
        catch
        {
            // Best effort: a failed probe returns whatever was found so far.
        }
        return owners;
    }

    public static string Describe(IEnumerable<LocalPortOwner> owners)
    {
        // Identical entries collapse into one, and an empty list yields "unknown".
        var distinct = owners
            .Select(o => $"{o.ProcessName}#{o.ProcessId} {o.Protocol} {o.Address}:{o.Port}")
            .Distinct()
            .ToArray();
        return distinct.Length > 0 ? string.Join(", ", distinct) : "unknown";
    }

    private static void ReadTable(bool isUdp, int port, List<LocalPortOwner> owners)
    {
        var size = 0;
        var first = isUdp
            ? GetExtendedUdpTable(IntPtr.Zero, ref size, false, AfInet, UdpTableOwnerPid, 0)
            : GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidListener, 0);
        // The first call passes no buffer so that it fails with insufficient buffer and writes the
        // needed byte count into size. Any other result, or a size of zero, leaves nothing to
        // read.
        if (first != ErrorInsufficientBuffer || size <= 0)
        {
            return;
        }

        var table = Marshal.AllocHGlobal(size);
        try
        {
            var result = isUdp
                ? GetExtendedUdpTable(table, ref size, false, AfInet, UdpTableOwnerPid, 0)
                : GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidListener, 0);
            // The early return still reaches the finally block, so the buffer is freed.
            if (result != 0)
            {
                return;
            }

            // The table starts with a 4-byte row count, followed by the rows packed back to back.
            var count = Marshal.ReadInt32(table);
            // A UDP owner row holds address, port and pid in three 4-byte fields. A TCP owner row
            // holds state, local address, local port, remote address, remote port and pid in six
            // 4-byte fields.
            var rowSize = isUdp ? 12 : 24;
            var addressOffset = isUdp ? 0 : 4;
            var portOffset = isUdp ? 4 : 8;
            var pidOffset = isUdp ? 8 : 20;
            for (var i = 0; i < count; i++)
            {
                var row = table + 4 + i * rowSize;
                // The port sits in network byte order in the low 16 bits. Port 53 reads as 0x3500
                // and swaps back to 0x0035.
                var rowPort = BinaryPrimitives.ReverseEndianness((ushort)(Marshal.ReadInt32(row + portOffset) & 0xFFFF));
                if (rowPort != port)
                {
                    continue;
                }

                var address = new IPAddress(unchecked((uint)Marshal.ReadInt32(row + addressOffset)));
                var pid = Marshal.ReadInt32(row + pidOffset);
                owners.Add(new LocalPortOwner(isUdp ? "udp" : "tcp", address, port, pid, ProcessNameOf(pid)));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    private static string ProcessNameOf(int pid)
    {
        // Ids 0 and 4 are named directly instead of being looked up.
        if (pid == 0)
        {
            return "System Idle";
        }
        if (pid == 4)
        {
            return "System";
        }
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.ProcessName;
        }
        catch
        {
            // A process that can't be looked up, for example because it has already exited, gets
            // the literal name "pid".
            return "pid";
        }
    }
}
