namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Where the daemon's local inbound listens.
/// </summary>
public static class SrspListenAddress
{
    /// <summary>
    /// Host that Windows clients (system proxy, PAC) use to reach <c>mixed_listen</c>.
    /// </summary>
    public const string LoopbackHostForWindowsClients = "127.0.0.1";
}
