using System.Net;
using System.Net.Sockets;

namespace TelroRex.Core.Infrastructure.Srsp;

internal static class SrspDnsEndpoint
{
    internal static IPAddress Select(int port = SrspTomlWriter.DefaultDnsListenPort, IEnumerable<IPAddress>? candidates = null)
    {
        candidates ??= Enumerable.Range(1, 8).Select(last => IPAddress.Parse($"127.0.0.{last}"));
        SocketException? lastError = null;
        foreach (var candidate in candidates)
        {
            // Any candidate that is not IPv4 loopback stops the whole search with an exception
            // instead of being skipped, even after earlier candidates failed to bind.
            if (candidate.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(candidate))
            {
                throw new ArgumentException("DNS candidates must be IPv4 loopback addresses.", nameof(candidates));
            }

            try
            {
                // Both protocols must bind to the same address and port; a failure in either one
                // moves the search to the next candidate.
                using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                udp.ExclusiveAddressUse = true;
                udp.Bind(new IPEndPoint(candidate, port));
                using var tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                tcp.ExclusiveAddressUse = true;
                tcp.Bind(new IPEndPoint(candidate, port));
                tcp.Listen(1);
                return candidate;
            }
            catch (SocketException ex)
            {
                // Only the most recent error is kept for the final message; with no candidates at
                // all, the socket_error field is empty.
                lastError = ex;
            }
        }

        throw new SrspDaemonStartException("port_collision", $"local_dns_port_collision: UDP/TCP port {port} is unavailable on all DNS loopback addresses; socket_error={lastError?.SocketErrorCode}; no other process was stopped.");
    }
}
