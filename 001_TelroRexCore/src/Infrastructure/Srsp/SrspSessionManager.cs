using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Infrastructure.Windows;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Raised when a connection attempt is cancelled.
/// </summary>
public sealed class SrspConnectionCancelledException : OperationCanceledException
{
    /// <summary>
    /// Derives from OperationCanceledException so handlers that catch general cancellation also
    /// catch a user cancel; the inner exception is optional.
    /// </summary>
    public SrspConnectionCancelledException(Exception? inner = null) : base("Connection cancelled by user.", inner) { }
}

/// <summary>
/// A thin adapter that forwards each call unchanged to the static Windows proxy helpers, so callers
/// can depend on ISrspSystemProxy.
/// </summary>
internal sealed class WindowsSrspSystemProxy : ISrspSystemProxy
{
    public ProxyState CaptureCurrentState() => WindowsSystemProxy.CaptureCurrentState();
    public void RestoreState(ProxyState state) => WindowsSystemProxy.RestoreState(state);
    /// <summary>
    /// Steam and Battle.net proxying default to off when callers omit them.
    /// </summary>
    public void Apply(ILogger logger, int port, ProxyModePolicy policy, string[] domains,
        bool proxyYouTube, bool proxyTwitch, bool proxySteam = false, bool proxyBattleNet = false)
        => SrspSystemProxyApplicator.Apply(logger, port, policy, domains, proxyYouTube, proxyTwitch, proxySteam, proxyBattleNet);
    public void ClearForTunOnlySession(ILogger logger) => SrspSystemProxyApplicator.ClearForTunOnlySession(logger);
}
