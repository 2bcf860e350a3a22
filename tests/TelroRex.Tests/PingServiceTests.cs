/*
 * Times a TCP connect to a loopback listener on a free port, once while it listens and again after
 * it stops.
 */
using System.Net;
using System.Net.Sockets;
using TelroRex.Services.Networking;

namespace TelroRex.Tests;

public class PingServiceTests
{
    [Fact]
    public async Task TcpPing_times_an_open_port_and_gives_null_for_a_closed_one()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var openPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var ping = new TcpPingService();

        var open = await ping.TcpPingAsync("127.0.0.1", openPort, TimeSpan.FromSeconds(3));
        // Stopping frees the port, so the second connect is refused and yields null instead of a
        // time.
        listener.Stop();
        var closed = await ping.TcpPingAsync("127.0.0.1", openPort, TimeSpan.FromSeconds(3));

        Assert.NotNull(open);
        Assert.True(open > 0);
        Assert.Null(closed);
    }
}
