using System.Net;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Fetches the probe URL through the daemon's <c>mixed_listen</c> HTTP proxy.
/// </summary>
public sealed class SrspStartupProbe : ISrspStartupProbe
{
    public async Task<SrspStartupProbeResult> ProbeAsync(SrspStartupProbeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var proxy = new MixedListenProxy(new Uri($"http://{SrspListenAddress.LoopbackHostForWindowsClients}:{request.MixedInboundPort}"));
        using var handler = new SocketsHttpHandler { Proxy = proxy, UseProxy = true };
        using var client = new HttpClient(handler) { Timeout = request.Timeout };
        using var response = await client.GetAsync(request.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        return new SrspStartupProbeResult(request.Url.ToString(), response.StatusCode);
    }

    /// <summary>
    /// Sends every request through the proxy; WebProxy would let loopback hosts bypass it.
    /// </summary>
    internal sealed class MixedListenProxy(Uri address) : IWebProxy
    {
        public ICredentials? Credentials { get; set; }

        public Uri GetProxy(Uri destination) => address;

        public bool IsBypassed(Uri host) => false;
    }
}
