/*
 * Points the Windows system proxy at the local loopback listener, using either a PAC that proxies
 * only listed suffixes or a PAC plus a manual proxy server with a bypass list. Apply is the entry
 * point. It records the port for tests. In ProxyOnlyList mode it builds suffixes with
 * ResolvePacProxyOnlySuffixes. Otherwise it builds bypass hosts with ResolveBypassHosts, applies
 * them, reads the state back through MatchesExpectedState, and falls back to a manual-only proxy
 * on a mismatch. ClearForTunOnlySession removes the proxy and logs any failure instead of throwing
 * it.
 */
using System.Net;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain;
using TelroRex.Core.Infrastructure.Windows;
using Microsoft.Extensions.Logging;
namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>Applies system proxy and PAC routing helpers.</summary>
internal static class SrspSystemProxyApplicator
{
    /// <summary>
    /// Apply sets this before it writes any proxy setting, so it holds the requested port even if
    /// applying later throws.
    /// </summary>
    internal static int? LastAppliedPortForTests { get; private set; }

    internal static void ResetForTests() => LastAppliedPortForTests = null;

    /// <summary>
    /// In ProxyOnlyList mode, the proxy-all-except-RU/SU bypass defaults are extended with each
    /// proxied suffix as a wildcard; any other policy returns the default TUN/PAC bypass hosts. The
    /// Steam and Battle.net flags only affect the non-list branch.
    /// </summary>
    internal static string[] ResolveBypassHosts(
        ProxyModePolicy policy,
        string[] proxyDomains,
        bool proxyYouTube,
        bool proxyTwitch,
        bool proxySteam = false,
        bool proxyBattleNet = false)
    {
        if (policy == ProxyModePolicy.ProxyOnlyList)
        {
            // An empty domain array is passed on as null, the same as when no domains are given.
            var proxied = ProxyOnlyDefaults.BuildProxyOnlySuffixes(
                proxyDomains is { Length: > 0 } ? proxyDomains : null,
                proxyYouTube,
                proxyTwitch);
            var list = new List<string>(DefaultProxyBypass.GetProxyAllExceptRuSuOnly());
            foreach (var suffix in proxied)
            {
                var normalized = suffix.Trim();
                if (normalized.Length == 0)
                    continue;
                // Both ".example.com" and "example.com" become "*.example.com", so either form
                // matches subdomains; trimmed entries that are empty are skipped.
                list.Add(normalized.StartsWith('.') ? "*" + normalized : "*." + normalized);
            }
            // Duplicates are dropped ignoring case, and the first occurrence keeps its position.
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        return DefaultProxyBypass.GetProxyAllTunPacBypassHosts(
            proxyYouTube,
            proxyTwitch,
            proxySteam,
            proxyBattleNet);
    }

    /// <summary>
    /// Suffixes sent through the proxy in proxy-only PAC mode. Steam/Battle.net domains are
    /// included only when explicitly enabled.
    /// </summary>
    internal static string[] ResolvePacProxyOnlySuffixes(
        string[] proxyDomains,
        bool proxyYouTube,
        bool proxyTwitch,
        bool proxySteam = false,
        bool proxyBattleNet = false)
    {
        // Steam suffixes are removed unless proxySteam is set, and the full Steam list is appended
        // when it is; Battle.net is handled the same way. The direct-mode filter runs last, so it
        // removes direct suffixes even when a flag would have added them.
        return ProxyOnlyDefaults.BuildProxyOnlySuffixes(
                proxyDomains is { Length: > 0 } ? proxyDomains : null,
                proxyYouTube,
                proxyTwitch)
            .Where(s => proxySteam || !SteamRouting.IsDomain(s))
            .Concat(proxySteam ? SteamRouting.DomainSuffixes : [])
            .Where(s => proxyBattleNet || !BattleNetRouting.IsDomain(s))
            .Concat(proxyBattleNet ? BattleNetRouting.DomainSuffixes : [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(s => !SrspTomlWriter.IsProxyModeDirectSuffix(s))
            .ToArray();
    }

    internal static void Apply(ILogger logger, int port, ProxyModePolicy policy, string[] proxyDomains, bool proxyYouTube, bool proxyTwitch, bool proxySteam = false, bool proxyBattleNet = false)
    {
        LastAppliedPortForTests = port;

        // ProxyOnlyList: PAC only (no manual proxy server, which would proxy everything).
        if (policy == ProxyModePolicy.ProxyOnlyList)
        {
            var suffixes = ResolvePacProxyOnlySuffixes(
                proxyDomains,
                proxyYouTube,
                proxyTwitch,
                proxySteam,
                proxyBattleNet);
            WindowsSystemProxy.SetProxyWithPac(SrspListenAddress.LoopbackHostForWindowsClients, port, suffixes);
            logger.LogInformation(
                "Windows system proxy (PAC, proxy-only list): {Host}:{Port}, {SuffixCount} proxied suffixes",
                SrspListenAddress.LoopbackHostForWindowsClients,
                port,
                suffixes.Length);
            return;
        }

        var bypass = ResolveBypassHosts(policy, proxyDomains, proxyYouTube, proxyTwitch, proxySteam, proxyBattleNet);
        var host = SrspListenAddress.LoopbackHostForWindowsClients;
        var expectedProxy = $"{host}:{port}";

        // PAC + manual ProxyServer; falls back to manual only if the applied state does not match.
        WindowsSystemProxy.SetProxyWithPacBypass(host, port, bypass);
        // The state is read back after writing, and only an enabled proxy whose server equals
        // host:port counts as success.
        if (MatchesExpectedState(WindowsSystemProxy.CaptureCurrentState(), port))
        {
            logger.LogInformation(
                "Windows system proxy applied at {ProxyServer} (PAC + manual, {BypassCount} bypass entries)",
                expectedProxy,
                bypass.Length);
            return;
        }

        logger.LogWarning(
            "PAC+bypass apply did not stick for {ProxyServer}; retrying manual proxy only.",
            expectedProxy);
        // The fallback writes the manual proxy without a PAC but keeps the same bypass list.
        WindowsSystemProxy.SetProxy(host, port, bypass);
        logger.LogInformation(
            "Windows system proxy fallback at {ProxyServer} ({BypassCount} bypass entries)",
            expectedProxy,
            bypass.Length);
    }

    internal static void ClearForTunOnlySession(ILogger logger)
    {
        try
        {
            WindowsSystemProxy.ClearProxy();
            logger.LogDebug("Windows system proxy cleared for TUN-only session (VPN / SmartGame).");
        }
        catch (Exception ex)
        {
            // The failure is logged at debug level and swallowed, so a TUN-only session still
            // starts when clearing fails.
            logger.LogDebug(ex, "Could not clear Windows system proxy before TUN session.");
        }
    }

    private static bool MatchesExpectedState(ProxyState? state, int port)
    {
        if (state is null || !state.Enabled)
            return false;

        var expected = $"{SrspListenAddress.LoopbackHostForWindowsClients}:{port}";
        // The server is compared ignoring case, so a difference only in host casing does not
        // trigger the fallback.
        return string.Equals(state.Server, expected, StringComparison.OrdinalIgnoreCase);
    }
}
