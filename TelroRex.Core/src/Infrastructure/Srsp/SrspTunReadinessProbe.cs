/*
 * Polls the network interfaces until one with the requested name is up and carries the requested
 * address, returning false once the timeout passes without a match.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Waits until the daemon's TUN interface is up and carries its address.
/// </summary>
public sealed class SrspTunReadinessProbe : ISrspTunReadinessProbe
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

    public async Task<bool> IsReadyAsync(SrspTunReadinessRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // "10.66.0.2/24" carries a prefix length; only the address is compared.
        var address = IPAddress.Parse(request.Address.Split('/')[0]);
        var deadline = DateTime.UtcNow + request.Timeout;
        while (true)
        {
            var ready = NetworkInterface.GetAllNetworkInterfaces().Any(nic =>
                nic.OperationalStatus == OperationalStatus.Up
                && string.Equals(nic.Name, request.InterfaceName, StringComparison.OrdinalIgnoreCase)
                && nic.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(address)));
            // The check runs before the deadline test, so a zero or negative timeout still gets
            // one look; cancellation surfaces as an exception from the delay, not as false.
            if (ready || DateTime.UtcNow >= deadline)
                return ready;
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
