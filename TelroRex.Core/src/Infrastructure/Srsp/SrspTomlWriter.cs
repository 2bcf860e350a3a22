/*
 * Builds the TOML configuration for the srsp_client daemon from one session's inputs. Render
 * resolves SRSP credentials for the main session and for any dedicated game, shopping or Kimi
 * outbound. It fills one TomlTable with top-level tuning keys, an ordered upstreams array, a
 * routing table of ordered match rules and, in TUN-backed modes, dns and tun tables, then
 * serializes it once with Tomlyn. RenderProbeConfig reuses the same upstream builders for a
 * probe-only document, and WriteToFile renders first and then replaces the target through a
 * temporary sibling file. The static suffix, CIDR and process-name lists at the bottom feed the
 * routing and DNS builders.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using Tomlyn;
using Tomlyn.Model;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Renders a complete <c>client.toml</c> for the <c>srsp_client</c> daemon.
///
/// SRSP clients only know their own session credentials, so the rendered
/// config is strictly per session: one connection worth of credentials in,
/// one ready-to-run TOML document out.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><c>credentials.Srsp</c> (or legacy <c>credentials.Vless</c>) → <c>[[upstreams]]</c> <c>server</c> + <c>uuid</c></description></item>
///   <item><description>masquerade domain → upstream <c>sni</c> (TLS SNI, NOT a bypass-route hostname)</description></item>
///   <item><description><c>mixed_listen</c> → top-level <c>mixed_listen = "127.0.0.1:{port}"</c></description></item>
///   <item><description><c>blockUdp443Quic</c> → top-level <c>block_udp_443_quic</c></description></item>
///   <item><description><c>sessionRotation</c> → top-level <c>session_rotation_secs</c> = 1800 / 0</description></item>
///   <item><description><c>canonicalSessionEnabled</c> → top-level <c>canonical_session_enabled</c></description></item>
///   <item><description>per-process / per-domain tunnel routing feeds TOML
///     <c>[routing]</c> rules.</description></item>
///   <item><description><c>game_boost.processNames</c> → <c>[[routing.rules]]</c>
///     plus top-level <c>gameboost_process_names</c>.</description></item>
/// </list>
/// </remarks>
public static class SrspTomlWriter
{
    /// <summary>Default mixed-inbound port (127.0.0.1:1080).</summary>
    public const int DefaultMixedInboundPort = 1080;

    /// <summary>Default UDP DNS listen port for the daemon.</summary>
    public const int DefaultDnsListenPort = 53;

    /// <summary>Upstream id of the main session.</summary>
    private const string PrimaryUpstreamId = "primary";
    /// <summary>
    /// Ids of the optional extra upstreams. Routing actions refer to upstreams only by these
    /// strings, so each action's upstream value must match an id actually written into the
    /// upstreams array by Render.
    /// </summary>
    private const string GameUpstreamId = "game";
    private const string BackgroundTcpUpstreamId = "background-tcp";
    private const string ShoppingUpstreamId = "shopping";
    private const string KimiUpstreamId = "kimi";

    /// <summary>Tunneled egress hop of a relay chain. Always tunneled, never direct.</summary>
    private const string ChainEgressUpstreamId = "chain_egress";
    /// <summary>
    /// Placed in routing.adblock_hash_files when AdblockEnabled is set; it is written as a bare
    /// file name, not a path.
    /// </summary>
    private const string AdblockHashFileName = "adblock.hashbin";

    /// <summary>
    /// Fallbacks for remote tuning values. NormalizeGameP2PFallbackPolicy and
    /// NormalizeNativeUdpOversizedPolicy map unknown strings to the string defaults, and
    /// PositiveOrDefault uses the numeric ones when the remote value is missing or not positive.
    /// </summary>
    internal const string DefaultGameP2PFallbackPolicy = "balanced";
    internal const int DefaultGameP2PNoReplyPackets = 3;
    internal const int DefaultGameP2PNoReplyTimeoutMs = 2500;
    internal const int DefaultGameP2PSuppressTtlSecs = 60;
    internal const int DefaultNativeUdpMaxPayload = 1200;
    internal const string DefaultNativeUdpOversizedPolicy = "log";
    /// <summary>
    /// Written unchanged into the top-level game_services_direct_by_default and
    /// gameboost_requires_explicit_opt_in keys when legacy compatibility is off; no input changes
    /// them.
    /// </summary>
    internal const bool DefaultGameServicesDirectByDefault = true;
    internal const bool DefaultGameBoostRequiresExplicitOptIn = true;
    /// <summary>
    /// Direct DNS upstreams for the dns table. The shield value replaces the default as
    /// upstream_direct when DnsShieldEnabled is set and is used as upstream_proxy in every
    /// non-legacy config, while the default stays as upstream_geo_local. Both hosts also appear as
    /// /32 entries in TunBypassRoutes.
    /// </summary>
    internal const string DefaultUpstreamDirectDns = "77.88.8.8:53";
    internal const string DnsShieldUpstreamDirectDns = "9.9.9.9:53";
    /// <summary>
    /// Exact login host tunneled for Endfield processes in Proxy mode when no Endfield GameBoost
    /// profile is active; the same host is also listed in ArknightsEndfieldEntryProxySuffixes for
    /// the profile case.
    /// </summary>
    private const string EndfieldLoginHost = "u8.gryphline.com";

    /// <summary>Suffix appended to a probe target id for its chain-egress upstream.</summary>
    public const string ProbeEgressSuffix = "-egress";

    /// <summary>
    /// Suffixes resolved through the geo-local DNS upstream; widened with
    /// Russian services when the DNS shield is active.
    /// </summary>
    internal static string[] BuildGeoLocalSuffixes(bool dnsShieldEnabled) =>
        dnsShieldEnabled
            ? GeoLocalDnsSuffixes
                .Concat(RunetDirectSuffixes)
                .Concat(VkDirectSuffixes)
                .Concat(new[]
                {
                    "yandex.ru", "yandex.net", "yastatic.net", "mail.ru", "vk.com",
                    "sberbank.ru", "sber.ru", "ozon.ru", "wildberries.ru", "avito.ru"
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : GeoLocalDnsSuffixes;

    /// <summary>
    /// Produces a TOML document for the given inputs, ready to be written to
    /// disk and handed to <c>srsp_client --config</c>.
    /// </summary>
    public static string Render(SrspTomlInputs inputs)
    {
        // Checked up front because every following step dereferences inputs.
        ArgumentNullException.ThrowIfNull(inputs);

        // Main-session credentials: native Srsp if present, otherwise mapped from Vless. A
        // response carrying neither throws SrspUnsupportedProtocolException, and no TOML is
        // produced.
        var ghostCloak = ResolveGhostCloakCredentials(inputs.Credentials);
        // A dedicated game outbound is considered only when UsesDedicatedOutbound is true. With
        // the flag false, both the server and the credentials stay null even if the config carries
        // them, so no game upstream is added.
        var dedicatedGameServer = inputs.GameBoost?.UsesDedicatedOutbound == true
            ? inputs.GameBoost.DedicatedServer
            : null;
        var dedicatedGameCredentials = inputs.GameBoost?.UsesDedicatedOutbound == true
            ? inputs.GameBoost.DedicatedCredentials
            : null;
        // Credentials are resolved only when present. The dedicated upstream is emitted later only
        // when both the server and these resolved credentials are non-null.
        var dedicatedGameGhostCloak = dedicatedGameCredentials is null
            ? null
            : ResolveGhostCloakCredentials(dedicatedGameCredentials);
        // Combined GameBoost process list (configured names plus Marathon and Endfield profile
        // names). A non-empty list zeroes session rotation, pins the P2P suppress TTL and enables
        // the game realtime keys below.
        var gameBoostProcessNames = BuildGameBoostProcessNames(inputs.GameBoost);
        // Shopping and Kimi dedicated outbounds follow the same gating as the game outbound: flag
        // first, then server, then resolved credentials.
        var dedicatedShoppingServer = inputs.ShoppingBoost?.UsesDedicatedOutbound == true
            ? inputs.ShoppingBoost.DedicatedServer
            : null;
        var dedicatedShoppingCredentials = inputs.ShoppingBoost?.UsesDedicatedOutbound == true
            ? inputs.ShoppingBoost.DedicatedCredentials
            : null;
        var dedicatedShoppingGhostCloak = dedicatedShoppingCredentials is null
            ? null
            : ResolveGhostCloakCredentials(dedicatedShoppingCredentials);
        var dedicatedKimiServer = inputs.KimiRoute?.UsesDedicatedOutbound == true
            ? inputs.KimiRoute.DedicatedServer
            : null;
        var dedicatedKimiCredentials = inputs.KimiRoute?.UsesDedicatedOutbound == true
            ? inputs.KimiRoute.DedicatedCredentials
            : null;
        var dedicatedKimiGhostCloak = dedicatedKimiCredentials is null
            ? null
            : ResolveGhostCloakCredentials(dedicatedKimiCredentials);

        var table = new TomlTable
        {
            ["mixed_listen"] = "127.0.0.1:" + inputs.MixedInboundPort.ToString(CultureInfo.InvariantCulture),
        };
        // SrspHelloSplitToml writes its keys into the same table first. Any later assignment in
        // this method to a key of the same name replaces the value it wrote.
        SrspHelloSplitToml.Apply(table, inputs);

        // Never pre-warm an idle master-stream pool — each prepared CONNECT
        // binds a server session.
        table["pool_min_size"] = 0L;
        // Pool limits are fixed. Only the idle timeout depends on input: StableConnection keeps
        // idle pooled connections for 3600 seconds, otherwise 120.
        table["pool_max_size"] = 48L;
        table["pool_max_streams_per_conn"] = 4L;
        table["pool_idle_timeout_secs"] = inputs.StableConnection ? 3_600L : 120L;

        // A missing remote config leaves QUIC on UDP 443 blocked (true); only an explicit remote
        // false turns the block off.
        table["block_udp_443_quic"] = inputs.SmartModeRemoteConfig?.BlockUdp443Quic ?? true;
        // Rotation is forced to 0 whenever any GameBoost process is configured. Otherwise the
        // remote SessionRotationSeconds wins, and without it SessionRotation chooses 1800 or 0.
        // Example: no remote config, SessionRotation true and no game processes gives 1800; adding
        // one game process makes it 0.
        table["session_rotation_secs"] = gameBoostProcessNames.Length == 0
            ? inputs.SmartModeRemoteConfig?.SessionRotationSeconds ?? (inputs.SessionRotation ? 1_800L : 0L)
            : 0L;

        // The chain-egress hop is built from the main credentials only. It is null when
        // ChainEgress is blank or when a reality egress lacks a key, and in that case forcing the
        // egress fallback has no effect.
        var chainEgressUpstream = BuildChainEgressUpstreamTable(ghostCloak);
        var forceChainEgress = inputs.ForceRelayChainEgressFallback && chainEgressUpstream is not null;
        // Native UDP needs both the remote flag and canonical sessions, so
        // canonical_session_enabled false implies native_udp_enabled false in the written table.
        var nativeUdpEnabled = IsNativeUdpEnabled(inputs);
        table["canonical_session_enabled"] = IsCanonicalSessionEnabled(inputs);
        table["native_udp_enabled"] = nativeUdpEnabled;
        // In legacy compatibility mode the key is left out entirely rather than written as false.
        if (!inputs.LegacyDaemonCompatibility)
        {
            // Only auto-enable Discord native UDP in Proxy mode.
            table["native_udp_discord_auto_enabled"] = inputs.ConnectionMode == ConnectionMode.Proxy;
        }
        // Non-positive or missing remote numbers fall back to the defaults. Example: a remote
        // payload of 0 renders 1200, while 1400 renders 1400.
        table["native_udp_max_payload"] = PositiveOrDefault(inputs.SmartModeRemoteConfig?.NativeUdpMaxPayload, DefaultNativeUdpMaxPayload);
        table["native_udp_oversized_policy"] = NormalizeNativeUdpOversizedPolicy(inputs.SmartModeRemoteConfig?.NativeUdpOversizedPolicy);
        table["game_p2p_fallback_policy"] = NormalizeGameP2PFallbackPolicy(inputs.SmartModeRemoteConfig?.GameP2PFallbackPolicy);
        table["game_p2p_no_reply_packets"] = PositiveOrDefault(inputs.SmartModeRemoteConfig?.GameP2PNoReplyPackets, DefaultGameP2PNoReplyPackets);
        table["game_p2p_no_reply_timeout_ms"] = PositiveOrDefault(inputs.SmartModeRemoteConfig?.GameP2PNoReplyTimeoutMs, DefaultGameP2PNoReplyTimeoutMs);
        // With GameBoost processes present, the suppress TTL is pinned at 3600 seconds and the
        // remote value is ignored. Otherwise a missing or non-positive remote TTL gives 60.
        table["game_p2p_suppress_ttl_secs"] = gameBoostProcessNames.Length == 0
            ? PositiveOrDefault(inputs.SmartModeRemoteConfig?.GameP2PSuppressTtlSecs, DefaultGameP2PSuppressTtlSecs)
            : 3_600L;
        // These keys are emitted only for current daemons; the legacy path omits all of them,
        // including the GameBoost process list.
        if (!inputs.LegacyDaemonCompatibility)
        {
            table["game_services_direct_by_default"] = DefaultGameServicesDirectByDefault;
            table["gameboost_requires_explicit_opt_in"] = DefaultGameBoostRequiresExplicitOptIn;
            // Realtime game UDP is reported enabled only when native UDP is on and at least one
            // GameBoost process exists.
            table["native_udp_game_realtime_enabled"] = nativeUdpEnabled && gameBoostProcessNames.Length > 0;
            if (gameBoostProcessNames.Length > 0)
            {
                // Without remote overrides, realtime game UDP is tunneled (true) and not
                // duplicated (false).
                table["game_realtime_udp_over_tunnel"] = inputs.SmartModeRemoteConfig?.GameRealtimeUdpOverTunnel ?? true;
                table["native_udp_duplicate_realtime"] = inputs.SmartModeRemoteConfig?.NativeUdpDuplicateRealtime ?? false;
                table["gameboost_process_names"] = ToTomlArray(gameBoostProcessNames);
            }
        }

        // When the fallback is forced, chain_egress becomes the default and primary the fallback.
        // Otherwise primary is the default and chain_egress, if built, is the fallback. Without an
        // egress hop, no fallback_upstream key is written.
        var activeUpstreamId = forceChainEgress ? ChainEgressUpstreamId : PrimaryUpstreamId;
        table["default_upstream"] = activeUpstreamId;
        if (chainEgressUpstream is not null)
        {
            table["fallback_upstream"] = forceChainEgress
                ? PrimaryUpstreamId
                : ChainEgressUpstreamId;
        }

        // The primary upstream is the first entry. The active-upstream lookup further down relies
        // on primary, and chain_egress when forced, being present in this array.
        var upstreams = new TomlTableArray
        {
            BuildUpstreamTable(
                PrimaryUpstreamId,
                inputs.Server,
                ghostCloak,
                includeTlsFingerprint: !inputs.LegacyDaemonCompatibility),
        };

        // The game upstream is appended only when a dedicated server and its resolved credentials
        // both exist.
        if (dedicatedGameServer is not null && dedicatedGameGhostCloak is not null)
        {
            upstreams.Add(
                BuildUpstreamTable(
                    GameUpstreamId,
                    dedicatedGameServer,
                    dedicatedGameGhostCloak,
                    includeTlsFingerprint: !inputs.LegacyDaemonCompatibility));
        }

        if (dedicatedShoppingServer is not null && dedicatedShoppingGhostCloak is not null)
        {
            var shoppingUpstream = BuildUpstreamTable(
                ShoppingUpstreamId,
                dedicatedShoppingServer,
                dedicatedShoppingGhostCloak,
                includeTlsFingerprint: !inputs.LegacyDaemonCompatibility);
            // lazy_connect is set on the dedicated shopping upstream only for current daemons; the
            // Kimi upstream below gets the same treatment.
            if (!inputs.LegacyDaemonCompatibility)
            {
                shoppingUpstream["lazy_connect"] = true;
            }

            upstreams.Add(shoppingUpstream);
        }

        if (dedicatedKimiServer is not null && dedicatedKimiGhostCloak is not null)
        {
            var kimiUpstream = BuildUpstreamTable(
                KimiUpstreamId,
                dedicatedKimiServer,
                dedicatedKimiGhostCloak,
                includeTlsFingerprint: !inputs.LegacyDaemonCompatibility);
            if (!inputs.LegacyDaemonCompatibility)
            {
                kimiUpstream["lazy_connect"] = true;
            }

            upstreams.Add(kimiUpstream);
        }

        // The egress hop is appended after all dedicated upstreams. Upstream order is therefore
        // primary, game, shopping, kimi, chain_egress, then the adapter copies below, each only
        // when present.
        if (chainEgressUpstream is not null)
        {
            upstreams.Add(chainEgressUpstream);
        }

        // Adapter selection needs a non-legacy daemon, AutoGameAdapter set and at least one
        // GameBoost process.
        if (UsesGameAdapterSelection(inputs))
        {
            table["game_adapter_auto"] = true;

            // Finds the table of the active upstream, which is primary or, when the fallback is
            // forced, chain_egress. Both are added above in those cases, so First finds a match.
            var primaryUpstream = upstreams.First(
                upstream => Equals(upstream["id"], activeUpstreamId));
            if (dedicatedGameGhostCloak is null)
            {
                // Without a dedicated game outbound, the game upstream is a copy of the active one
                // under the id game, which GameTunnel actions then target. With a dedicated
                // outbound, the game id already exists and no copy is made.
                upstreams.Add(CopyUpstream(primaryUpstream, GameUpstreamId));
            }

            var browserSecondary = inputs.GameBoost?.BrowserSecondaryAdapter == true;
            // Steam download offload counts only when Steam traffic is proxied and the GameBoost
            // option requests it.
            var steamDownloadOffload = inputs.ProxySteam
                                       && inputs.GameBoost?.OffloadSteamDownloads == true;

            if (browserSecondary || steamDownloadOffload)
            {
                // Both flags are written once either condition holds, each reflecting its own
                // condition. A lazily connecting background-tcp copy of the active upstream is
                // added to serve them.
                table["browser_secondary_adapter"] = browserSecondary;
                table["tunneled_steam_secondary_adapter"] = steamDownloadOffload;

                var backgroundTcpUpstream = CopyUpstream(primaryUpstream, BackgroundTcpUpstreamId);
                backgroundTcpUpstream["lazy_connect"] = true;
                upstreams.Add(backgroundTcpUpstream);
            }
        }

        // Routing receives the same active id and force flag as the upstream list, so its tunnel
        // actions name an upstream that exists in the array.
        table["upstreams"] = upstreams;
        table["routing"] = BuildRoutingTable(
            inputs,
            ghostCloak,
            activeUpstreamId,
            forceChainEgress,
            dedicatedGameGhostCloak,
            dedicatedShoppingGhostCloak,
            dedicatedKimiGhostCloak);
        // dns and tun tables are written only in TUN-backed modes (Proxy, Vpn, SmartGameRouting);
        // other modes get neither table.
        if (IsTunBackedMode(inputs))
        {
            table["dns"] = BuildDnsTable(inputs);
            // Bypass routes come from the main server and its resolved credentials, plus any
            // dedicated outbounds inside BuildTunTable. Building them can perform blocking DNS
            // lookups.
            table["tun"] = BuildTunTable(inputs, inputs.Server, ghostCloak);
        }

        // Serialization happens once at the end, so nothing partial is returned if any builder
        // above throws.
        return TomlSerializer.Serialize(table);
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    /// <summary>Canonicalizes the GameBoost P2P fallback policy.</summary>
    internal static string NormalizeGameP2PFallbackPolicy(string? policy)
    {
        // Trims, lowercases and turns hyphens into underscores before matching, so "Low-Ping"
        // becomes low_ping. Null, empty or any unknown value such as "aggressive" becomes
        // balanced.
        var normalized = (policy ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_');
        return normalized switch
        {
            DefaultGameP2PFallbackPolicy => DefaultGameP2PFallbackPolicy,
            "low_ping" => "low_ping",
            "privacy" => "privacy",
            _ => DefaultGameP2PFallbackPolicy,
        };
    }

    /// <summary>
    /// Returns the value only when it is greater than zero, as a long to match the other integer
    /// keys; null, 0 or -5 all yield the fallback.
    /// </summary>
    private static long PositiveOrDefault(int? value, int fallback) =>
        value is > 0 ? value.Value : fallback;

    internal static string NormalizeNativeUdpOversizedPolicy(string? policy)
    {
        // Only trims and lowercases, with no hyphen mapping: " DROP " gives drop, and anything
        // else gives log.
        var normalized = (policy ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            DefaultNativeUdpOversizedPolicy => DefaultNativeUdpOversizedPolicy,
            "drop" => "drop",
            _ => DefaultNativeUdpOversizedPolicy,
        };
    }

    /// <summary>Atomic write helper: serialise + replace via temp file.</summary>
    public static void WriteToFile(SrspTomlInputs inputs, string path)
    {
        // A null, empty or whitespace path throws before any directory is created or any rendering
        // starts.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Creates the parent directory when the path has one. A bare file name has no directory
        // part, so nothing is created.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Rendering happens before anything is written, so a render failure leaves the target file
        // unchanged and writes no temp file.
        var rendered = Render(inputs);
        // The temp file sits in the same directory as the target. The move with overwrite then
        // replaces an existing config in a single File.Move call.
        var temp = path + ".tmp";
        File.WriteAllText(temp, rendered);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Pick the SRSP shared material. Prefers native ConnectionResponse.srsp;
    /// falls back to a legacy Vless credentials blob.
    ///
    /// Hysteria2 and TUIC are intentionally NOT mapped: SRSP is a different
    /// transport and would require a separate client. Surface the gap explicitly
    /// instead of producing a broken phantom config.
    /// </summary>
    internal static SrspCredentials ResolveGhostCloakCredentials(ConnectionCredentials credentials)
    {
        // Null credentials throw here. An object with neither Srsp nor Vless reaches the exception
        // at the end.
        ArgumentNullException.ThrowIfNull(credentials);

        // Native SRSP credentials are returned as the same object, not a copy, so every caller
        // shares that instance.
        if (credentials.Srsp is not null)
        {
            return credentials.Srsp;
        }

        if (credentials.Vless is { } v)
        {
            // The legacy key decides the mode: any non-blank key after trimming and 0x stripping
            // yields reality, otherwise standard. ServerName fills both ServerName and
            // MasqueradeDomain, and the normalized key fills both key fields.
            var normalizedLegacyKey = NormalizeRealityPublicKeyHex(v.PublicKey);
            var mode = string.IsNullOrWhiteSpace(normalizedLegacyKey) ? "standard" : "reality";
            return new SrspCredentials
            {
                Host = v.Host,
                Port = v.Port,
                Uuid = v.Uuid,
                TransportMode = mode,
                ServerName = v.ServerName,
                MasqueradeDomain = v.ServerName,
                PublicKey = normalizedLegacyKey,
                RealityPublicKey = normalizedLegacyKey,
            };
        }

        throw new SrspUnsupportedProtocolException(
            "SRSP (GhostCloak) requires connect API `srsp` or legacy `vless` credentials. " +
            "Hysteria2 / TUIC-only responses are not supported in this path yet.");
    }

    /// <summary>
    /// Builds one upstreams entry from a server record and resolved credentials. The port is the
    /// credentials port when positive, else the server port, and it is appended only when the
    /// chosen host carries no trailing port. Reality is written only when the normalized mode is
    /// reality and a key exists; every other case becomes standard with certificate checking.
    /// </summary>
    private static TomlTable BuildUpstreamTable(
        string id,
        VpnServerEntity server,
        SrspCredentials ghostCloak,
        bool includeTlsFingerprint = true)
    {
        var endpoint = ResolveUpstreamServer(server, ghostCloak, ghostCloak.Port > 0 ? ghostCloak.Port : server.Port);
        var masqueradeDomain = ghostCloak.EffectiveMasqueradeDomain;
        var normalizedPublicKey = NormalizeRealityPublicKeyHex(ghostCloak.EffectiveRealityPublicKey);
        // NormalizeTransportMode returns reality for an explicit "reality" mode even with an empty
        // key, and the check below still picks standard then. Example: TransportMode reality with
        // a blank key gives mode standard and verify_cert true.
        var transportMode = NormalizeTransportMode(ghostCloak.TransportMode, normalizedPublicKey);

        var upstream = new TomlTable
        {
            ["id"] = id,
            ["server"] = endpoint,
            ["sni"] = masqueradeDomain,
            ["uuid"] = ghostCloak.Uuid,
            // Reality authenticates the server by its public key; standard mode has only the
            // certificate, so it is verified there (below).
            ["verify_cert"] = false,
        };

        if (string.Equals(transportMode, "reality", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(normalizedPublicKey))
        {
            upstream["mode"] = "reality";
            upstream["masquerade_domain"] = masqueradeDomain;
            upstream["reality_public_key"] = normalizedPublicKey;
            // Adds reality_public_key_next only when the next key is 64 hex digits and differs
            // from the current one.
            AddRealityRotationKey(upstream, normalizedPublicKey, ghostCloak.RealityPublicKeyNext);
            // Fingerprints are omitted for legacy daemons, and an unrecognized fingerprint is
            // omitted rather than written.
            if (includeTlsFingerprint)
            {
                var fingerprint = NormalizeTlsFingerprint(ghostCloak.TlsFingerprint);
                if (fingerprint is not null)
                {
                    upstream["tls_fingerprint"] = fingerprint;
                }
            }
        }
        else
        {
            upstream["mode"] = "standard";
            // Overwrites the false set above, so only standard upstreams verify the certificate.
            upstream["verify_cert"] = true;
        }

        // Alternate servers are trimmed, blanks dropped, deduplicated case-insensitively, the main
        // endpoint string excluded, and capped at four. The endpoint comparison is textual, so
        // "host" and "host:443" count as different entries.
        var altCandidates = (ghostCloak.AltServers ?? [])
            .Select(a => a?.Trim())
            .Where(a => !string.IsNullOrEmpty(a) && TryParseHostPort(a!, 443, out _, out _))
            .Select(a => a!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(a => !string.Equals(a, endpoint, StringComparison.OrdinalIgnoreCase))
            .Take(4)
            .ToArray();
        if (altCandidates.Length > 0)
        {
            upstream["alt_servers"] = ToTomlArray(altCandidates);
        }

        return upstream;
    }

    internal static string? NormalizeTlsFingerprint(string? raw)
    {
        // Trims and lowercases, then accepts only members of KnownTlsFingerprints. Example: "
        // Chrome_120 " gives chrome_120, while an unknown name or null gives null.
        var normalized = raw?.Trim().ToLowerInvariant();
        return normalized is not null && KnownTlsFingerprints.Contains(normalized)
            ? normalized
            : null;
    }

    /// <summary>
    /// Builds the chain_egress upstream from the ChainEgress fields of the main credentials,
    /// reusing their Uuid. It returns null when ChainEgress is blank or when the mode resolves to
    /// reality without an egress key, so a keyless reality egress is dropped rather than
    /// downgraded. The port is 443 when ChainEgress carries none.
    /// </summary>
    private static TomlTable? BuildChainEgressUpstreamTable(SrspCredentials ghostCloak)
    {
        if (string.IsNullOrWhiteSpace(ghostCloak.ChainEgress))
        {
            return null;
        }

        // A port outside 1 to 65535, or more than one colon, leaves the whole string as the host
        // with port 443.
        if (!TryParseHostPort(ghostCloak.ChainEgress, 443, out var egressHost, out var egressPort))
        {
            return null;
        }

        var egressKey = NormalizeRealityPublicKeyHex(ghostCloak.ChainEgressPublicKey);
        var mode = NormalizeTransportMode(ghostCloak.ChainEgressMode, egressKey);
        if (string.Equals(mode, "reality", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(egressKey))
        {
            return null;
        }

        // SNI preference: masquerade domain, then ChainEgressSni, then the bare egress host. The
        // same order fills masquerade_domain in reality mode.
        var sni = FirstNonBlank(
            ghostCloak.ChainEgressMasqueradeDomain,
            ghostCloak.ChainEgressSni,
            egressHost);

        var upstream = new TomlTable
        {
            ["id"] = ChainEgressUpstreamId,
            ["server"] = NormaliseHost(egressHost, egressPort),
            ["sni"] = sni,
            ["uuid"] = ghostCloak.Uuid,
            ["verify_cert"] = false,
        };

        if (string.Equals(mode, "reality", StringComparison.OrdinalIgnoreCase))
        {
            upstream["mode"] = "reality";
            upstream["masquerade_domain"] = FirstNonBlank(
                ghostCloak.ChainEgressMasqueradeDomain,
                ghostCloak.ChainEgressSni,
                egressHost);
            // egressKey is non-blank here, because a reality mode with a blank key already
            // returned null.
            upstream["reality_public_key"] = egressKey!;
            AddRealityRotationKey(upstream, egressKey!, ghostCloak.ChainEgressPublicKeyNext);
        }
        else
        {
            // A standard egress verifies the certificate, like standard entry upstreams.
            upstream["mode"] = "standard";
            upstream["verify_cert"] = true;
        }

        return upstream;
    }

    /// <summary>True when the entry response asks this session to use the two-hop
    /// egress path.</summary>
    internal static bool IsRelayChainCredentials(SrspCredentials ghostCloak) =>
        string.Equals(ghostCloak.Role, "relay", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrWhiteSpace(ghostCloak.ChainEgress);

    internal static bool IsCanonicalSessionEnabled(SrspTomlInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Enabled only when the remote config says true and the credentials do not say false; a
        // null credential flag counts as permitted. Resolving credentials here throws for the same
        // unsupported responses as Render.
        return inputs.SmartModeRemoteConfig?.CanonicalSessionEnabled == true
               && ResolveGhostCloakCredentials(inputs.Credentials).CanonicalSessionEnabled != false;
    }

    internal static bool IsNativeUdpEnabled(SrspTomlInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Native UDP requires canonical sessions, so a missing value for either flag disables it.
        return inputs.SmartModeRemoteConfig?.NativeUdpEnabled == true
               && IsCanonicalSessionEnabled(inputs);
    }

    private static string ResolveUpstreamServer(
        VpnServerEntity server,
        SrspCredentials ghostCloak,
        int port)
    {
        // Picks the credentials host when it is non-blank, else the server endpoint.
        var connectHost = !string.IsNullOrWhiteSpace(ghostCloak.Host)
            ? ghostCloak.Host
            : server.Endpoint;

        if (string.IsNullOrWhiteSpace(connectHost))
        {
            connectHost = server.Endpoint;
        }

        // For relay credentials whose host is the egress hop itself, the entry connects to the
        // server endpoint instead, so the primary upstream does not point at the chain_egress
        // host. Example: Host "e.test" and ChainEgress "e.test:8443" compare equal after port
        // stripping, and server.Endpoint is used.
        if (IsRelayChainCredentials(ghostCloak)
            && !string.IsNullOrWhiteSpace(ghostCloak.ChainEgress)
            && HostMatchesServerField(connectHost, ghostCloak.ChainEgress))
        {
            connectHost = server.Endpoint;
        }

        // NormaliseHost keeps a port already in the host string and otherwise appends the given
        // port.
        return NormaliseHost(connectHost, port);
    }

    private static bool HostMatchesServerField(string hostToken, string serverField)
    {
        // Both sides are reduced to host only and compared case-insensitively; a blank side
        // produces no match.
        if (!TryParseHostOnly(hostToken, out var left)
            || !TryParseHostOnly(serverField, out var right))
        {
            return false;
        }

        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Strips optional :port for host identity checks.</summary>
    private static bool TryParseHostOnly(string endpoint, out string host)
    {
        // Strips a trailing :digits when text remains before it, but keeps brackets, so
        // "[::1]:443" yields "[::1]". Only blank input returns false.
        host = string.Empty;
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        var trimmed = endpoint.Trim();
        var colon = trimmed.LastIndexOf(':');
        if (colon > 0
            && colon < trimmed.Length - 1
            && int.TryParse(trimmed.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            host = trimmed[..colon];
            return !string.IsNullOrWhiteSpace(host);
        }

        host = trimmed;
        return true;
    }

    /// <summary>
    /// SRSP connect-target CIDRs exempt from the TUN
    /// (entry + optional chain_egress hostnames).
    /// </summary>
    internal static string[] CollectUpstreamBypassCidrs(VpnServerEntity server, SrspCredentials ghostCloak)
    {
        // Uses the same port rule and relay host swap as the upstream table, so the bypassed host
        // matches the server written for the primary upstream.
        var port = ghostCloak.Port > 0 ? ghostCloak.Port : server.Port;
        var entryHost = ResolveUpstreamServer(server, ghostCloak, port);
        var hosts = new List<string>();
        if (TryParseHostOnly(entryHost, out var entryOnly))
        {
            hosts.Add(entryOnly);
        }

        // The chain-egress host is bypassed whenever ChainEgress is non-blank, even when
        // BuildChainEgressUpstreamTable drops the hop for a missing reality key.
        if (TryParseHostPort(ghostCloak.ChainEgress, 443, out var chainHost, out _))
        {
            hosts.Add(chainHost);
        }

        var routes = new List<string>();
        foreach (var token in hosts.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // IPv4 literals become /32 routes directly. IPv6 literals fall through to the lookup
            // branch, where only IPv4 results are kept, so they add no routes.
            if (IPAddress.TryParse(token, out var literal)
                && literal.AddressFamily == AddressFamily.InterNetwork)
            {
                routes.Add($"{literal}/32");
                continue;
            }

            // Name resolution is a blocking network call made during rendering. A failed lookup
            // leaves that host without a bypass route.
            try
            {
                routes.AddRange(Dns.GetHostAddresses(token)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => $"{a}/32"));
            }
            catch
            {
                // Resolution failure is non-fatal.
            }
        }

        // Ordinal de-duplication removes repeats when the entry and egress hosts resolve to shared
        // addresses.
        return routes.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Maps a raw mode to reality or standard. relay, egress, blank, null or unknown modes follow
    /// the key: reality with a non-blank key, else standard. Explicit standard and reality are
    /// returned as given, case-insensitively, even when the key is missing. Examples: ("Relay",
    /// non-blank key) gives reality, ("REALITY", "") gives reality, and ("", "") gives standard.
    /// </summary>
    internal static string NormalizeTransportMode(string? rawMode, string? normalizedPublicKeyHex)
    {
        var mode = (rawMode ?? string.Empty).Trim();
        if (string.Equals(mode, "relay", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mode, "egress", StringComparison.OrdinalIgnoreCase))
        {
            return !string.IsNullOrWhiteSpace(normalizedPublicKeyHex) ? "reality" : "standard";
        }

        if (string.Equals(mode, "standard", StringComparison.OrdinalIgnoreCase))
        {
            return "standard";
        }

        if (string.Equals(mode, "reality", StringComparison.OrdinalIgnoreCase))
        {
            return "reality";
        }

        return !string.IsNullOrWhiteSpace(normalizedPublicKeyHex) ? "reality" : "standard";
    }

    /// <summary>
    /// Renders a probe-only config with one upstream per target (plus its
    /// chain-egress hop, when present).
    /// </summary>
    public static string RenderProbeConfig(
        IReadOnlyList<(string Id, VpnServerEntity Server, ConnectionCredentials Credentials)> targets)
    {
        // Each target contributes its upstream with the TLS fingerprint included, then its egress
        // hop, if any. Ids are written as given, with no duplicate check, and the first target's
        // id becomes default_upstream. An empty list throws because there would be no default.
        ArgumentNullException.ThrowIfNull(targets);
        if (targets.Count == 0)
        {
            throw new ArgumentException("at least one probe target is required", nameof(targets));
        }

        var upstreams = new TomlTableArray();
        foreach (var target in targets)
        {
            var id = target.Id;
            var server = target.Server;
            var ghostCloak = ResolveGhostCloakCredentials(target.Credentials);
            upstreams.Add(BuildUpstreamTable(id, server, ghostCloak, includeTlsFingerprint: true));

            var egress = BuildChainEgressUpstreamTable(ghostCloak);
            if (egress is not null)
            {
                // Renaming keeps each target's egress distinct; without it, two relay targets
                // would both produce an upstream with the id chain_egress.
                egress["id"] = id + ProbeEgressSuffix;
                upstreams.Add(egress);
            }
        }

        // The probe document carries only default_upstream and upstreams, without routing, dns,
        // tun or tuning keys.
        return TomlSerializer.Serialize(new TomlTable
        {
            ["default_upstream"] = targets[0].Id,
            ["upstreams"] = upstreams,
        });
    }

    /// <summary>
    /// Example: a raw next value "0x" followed by 64 uppercase hex digits is stripped, lowercased
    /// and written. A 63-digit value, a non-hex character, or a value equal to the current key
    /// (compared case-insensitively) writes nothing.
    /// </summary>
    internal static void AddRealityRotationKey(TomlTable upstream, string currentKey, string? rawNext)
    {
        var next = NormalizeRealityPublicKeyHex(rawNext);
        if (next.Length == 64
            && next.All(Uri.IsHexDigit)
            && !string.Equals(next, currentKey, StringComparison.OrdinalIgnoreCase))
        {
            upstream["reality_public_key_next"] = next;
        }
    }

    internal static string NormalizeRealityPublicKeyHex(string? raw)
    {
        // Trims, strips one leading 0x or 0X and lowercases, without checking the length or the
        // digits. Example: " 0xAB12 " gives ab12. Null or whitespace gives an empty string, which
        // callers treat as no key.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var key = raw.Trim();
        if (key.Length >= 2 && key.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            key = key[2..].Trim();
        }

        return key.ToLowerInvariant();
    }

    /// <summary>
    /// Normalizes the Vless public key through NormalizeRealityPublicKeyHex.
    /// </summary>
    internal static string ResolveRealityPublicKey(VpnServerEntity server, VlessCredentials vless)
    {
        return NormalizeRealityPublicKeyHex(vless.PublicKey);
    }

    internal static string NormalizeHostToken(string? raw)
    {
        // Reduces an endpoint to a lowercase host. Bracketed IPv6 keeps the text inside the first
        // brackets, and other forms lose a trailing :digits. Examples: "[::1]:443" gives ::1,
        // "Host.Test:8080" gives host.test, and blank input gives an empty string.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var host = raw.Trim();
        if (host.Length > 0 && host[0] == '[' && host.Contains(']'))
        {
            var close = host.IndexOf(']');
            if (close > 0)
            {
                host = host[1..close];
            }
        }
        else
        {
            var colon = host.LastIndexOf(':');
            if (colon > 0
                && colon < host.Length - 1
                && int.TryParse(host.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                host = host[..colon];
            }
        }

        return host.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Leaves endpoints ending in :digits untouched, even when those digits are not a valid port;
    /// otherwise it range-checks the given port and appends it. Examples: ("host", 443) gives
    /// host:443, ("host:8443", 443) keeps host:8443, and ("host", 0) throws. Blank endpoints throw.
    /// </summary>
    private static string NormaliseHost(string endpoint, int port)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new ArgumentException("Server endpoint is empty.", nameof(endpoint));
        }

        var colon = endpoint.LastIndexOf(':');
        if (colon > 0
            && colon < endpoint.Length - 1
            && int.TryParse(endpoint.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            return endpoint;
        }

        if (port <= 0 || port > 65535)
        {
            throw new ArgumentException($"Invalid port {port} for endpoint '{endpoint}'.", nameof(port));
        }

        return endpoint + ":" + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the routing table as a default action plus an ordered rules array. Rules are appended
    /// in a fixed sequence: service tunnel and direct rules, blocks, Runet and mode-dependent
    /// suffixes, messenger tunnels, private ranges, then the AdBlock allow and block lists. That
    /// sequence is the order written to the TOML, and rules whose matcher arrays end up empty are
    /// removed at the end.
    /// </summary>
    private static TomlTable BuildRoutingTable(
        SrspTomlInputs inputs,
        SrspCredentials ghostCloak,
        string activeUpstreamId,
        bool forceChainEgress,
        SrspCredentials? dedicatedGameGhostCloak,
        SrspCredentials? dedicatedShoppingGhostCloak,
        SrspCredentials? dedicatedKimiGhostCloak)
    {
        // Proxy mode with a proxy-only list inverts the default: unmatched traffic goes direct,
        // and only listed suffixes are tunneled.
        var isProxyOnlyList = inputs.ConnectionMode == ConnectionMode.Proxy
                              && inputs.ProxyModePolicy == ProxyModePolicy.ProxyOnlyList;

        // The local factories return a fresh TomlTable on each call, so no action table instance
        // is shared between rules.
        TomlTable Tunnel() => BuildTunnelActionTable(ghostCloak, activeUpstreamId, forceChainEgress);
        TomlTable GameTunnel() => BuildGameBoostTunnelActionTable(
            ghostCloak,
            activeUpstreamId,
            forceChainEgress,
            dedicatedGameGhostCloak,
            UsesGameAdapterSelection(inputs));
        static TomlTable Direct() => new() { ["kind"] = "direct" };
        static TomlTable Block() => new() { ["kind"] = "block" };

        var routing = new TomlTable
        {
            ["default_action"] = BuildDefaultActionTable(isProxyOnlyList, ghostCloak, activeUpstreamId, forceChainEgress),
            ["strict"] = false,
        };
        // The hash file is referenced by name only; the suffix blocklist near the end is added
        // separately under the same flag.
        if (inputs.AdblockEnabled)
        {
            routing["adblock_hash_files"] = ToTomlArray([AdblockHashFileName]);
        }

        var rules = new TomlTableArray();
        // When ProxySteam or ProxyBattleNet is set, the SteamRouting or BattleNetRouting processes
        // and domains get tunnel rules here, and the later direct lists filter those same names
        // out.
        if (inputs.ProxySteam)
        {
            rules.Add(new TomlTable
            {
                ["match_process_name"] = ToTomlArray(SteamRouting.ProcessNames),
                ["action"] = Tunnel(),
            });
            rules.Add(new TomlTable
            {
                ["match_domain_suffix"] = ToTomlArray(SteamRouting.DomainSuffixes),
                ["action"] = Tunnel(),
            });
        }

        if (inputs.ProxyBattleNet)
        {
            rules.Add(new TomlTable
            {
                ["match_process_name"] = ToTomlArray(BattleNetRouting.ProcessNames),
                ["action"] = Tunnel(),
            });
            rules.Add(new TomlTable
            {
                ["match_domain_suffix"] = ToTomlArray(BattleNetRouting.DomainSuffixes),
                ["action"] = Tunnel(),
            });
        }

        // User-chosen GameBoost direct processes are normalized and stripped of any proxied Steam
        // or BattleNet processes; a list that ends up empty adds no rule.
        var gameBoostDirectProcessNames = NormalizeGameProcessNames(inputs.GameBoost?.DirectProcessNames ?? [])
            .Where(name => !inputs.ProxySteam || !SteamRouting.IsProcess(name))
            .Where(name => !inputs.ProxyBattleNet || !BattleNetRouting.IsProcess(name))
            .ToArray();
        if (gameBoostDirectProcessNames.Length > 0)
        {
            rules.Add(new TomlTable
            {
                ["match_process_name"] = ToTomlArray(gameBoostDirectProcessNames),
                ["action"] = Direct(),
            });
        }

        // Fixed rules present in every config: blocked suffixes, the OpenAiFileProxySuffixes
        // tunnel, and AlwaysDirectServiceSuffixes as direct.
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(AlwaysBlockedDomainSuffixes),
            ["action"] = Block(),
        });
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(OpenAiFileProxySuffixes),
            ["action"] = Tunnel(),
        });
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(AlwaysDirectServiceSuffixes),
            ["action"] = Direct(),
        });

        // Kimi suffixes use the dedicated kimi upstream only when the route asks for it and its
        // credentials were resolved; otherwise they use the main tunnel action. Dedicated actions
        // are built with the forced egress turned off.
        if (inputs.KimiRoute is { } kimiRoute)
        {
            var kimiSuffixes = KimiRouteDomains.BuildRouteSuffixes();
            if (kimiSuffixes.Length > 0)
            {
                var kimiAction = kimiRoute.UsesDedicatedOutbound && dedicatedKimiGhostCloak is not null
                    ? BuildTunnelActionTable(dedicatedKimiGhostCloak, KimiUpstreamId, forceChainEgress: false)
                    : Tunnel();
                rules.Add(new TomlTable
                {
                    ["match_domain_suffix"] = ToTomlArray(kimiSuffixes),
                    ["action"] = kimiAction,
                });
            }
        }

        // CaptchaPrivacyRouting suffixes are added without a condition. If that list is empty, the
        // sanitizer removes the rule.
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(CaptchaPrivacyRouting.BuildRouteSuffixes()),
            ["action"] = Tunnel(),
        });

        // Shopping suffixes depend on LocationId. An empty suffix list adds no rule, and the
        // dedicated shopping upstream is chosen under the same two conditions as Kimi.
        if (inputs.ShoppingBoost is { } shoppingBoost)
        {
            var shoppingSuffixes = ShoppingBoostLocations.BuildRouteSuffixes(shoppingBoost.LocationId);
            if (shoppingSuffixes.Length > 0)
            {
                var shoppingAction = shoppingBoost.UsesDedicatedOutbound && dedicatedShoppingGhostCloak is not null
                    ? BuildTunnelActionTable(dedicatedShoppingGhostCloak, ShoppingUpstreamId, forceChainEgress: false)
                    : Tunnel();
                rules.Add(new TomlTable
                {
                    ["match_domain_suffix"] = ToTomlArray(shoppingSuffixes),
                    ["action"] = shoppingAction,
                });
            }
        }

        rules.Add(new TomlTable
        {
            ["match_process_name"] = ToTomlArray(AlwaysDirectProcessNames),
            ["action"] = Direct(),
        });
        // RunetDirectSuffixes go direct in every mode, ahead of the mode-specific rules further
        // down.
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(RunetDirectSuffixes),
            ["action"] = Direct(),
        });
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(AlwaysProxyServiceSuffixes),
            ["action"] = Tunnel(),
        });
        // Each of these three rules carries both the SevenDaysToDie process list and one domain or
        // CIDR list in the same table.
        rules.Add(new TomlTable
        {
            ["match_process_name"] = ToTomlArray(SevenDaysToDieProcessNames),
            ["match_domain_suffix"] = ToTomlArray(SevenDaysEosTunnelSuffixes),
            ["action"] = Tunnel(),
        });
        rules.Add(new TomlTable
        {
            ["match_process_name"] = ToTomlArray(SevenDaysToDieProcessNames),
            ["match_domain_suffix"] = ToTomlArray(SevenDaysDiscordTunnelSuffixes),
            ["action"] = Tunnel(),
        });
        rules.Add(new TomlTable
        {
            ["match_process_name"] = ToTomlArray(SevenDaysToDieProcessNames),
            ["match_cidr"] = ToTomlArray(DiscordGatewayCidrs),
            ["action"] = Tunnel(),
        });

        // Endfield processes are later added to the direct games list. Without an Endfield
        // profile, in Proxy mode and not proxy-only, the login host is first tunneled both for
        // Endfield processes and for any process.
        var gameBoostProcessNames = BuildGameBoostProcessNames(inputs.GameBoost);
        var endfieldProcessNames = NormalizeGameProcessNames(GameProcessesDirect.ArknightsEndfieldProcessNames);
        var hasEndfieldProfile = HasArknightsEndfieldGameBoostProfile(inputs.GameBoost);
        if (inputs.ConnectionMode == ConnectionMode.Proxy && !isProxyOnlyList && !hasEndfieldProfile)
        {
            rules.Add(new TomlTable
            {
                ["match_process_name"] = ToTomlArray(endfieldProcessNames),
                ["match_domain_exact"] = ToTomlArray([EndfieldLoginHost]),
                ["action"] = Tunnel(),
            });
            rules.Add(new TomlTable
            {
                ["match_domain_exact"] = ToTomlArray([EndfieldLoginHost]),
                ["action"] = Tunnel(),
            });
        }

        // Games forced direct: the user list plus Endfield processes, minus proxied Steam or
        // BattleNet processes, protected processes and anything in the GameBoost list,
        // deduplicated. Example: an Endfield GameBoost profile puts its processes into the
        // GameBoost list, so they drop out here.
        var gamesDirectProcessNames = NormalizeGameProcessNames(inputs.GamesDirectProcessNames ?? [])
            .Concat(endfieldProcessNames)
            .Where(name => !inputs.ProxySteam || !SteamRouting.IsProcess(name))
            .Where(name => !inputs.ProxyBattleNet || !BattleNetRouting.IsProcess(name))
            .Where(name => !ProxyProtectedProcessNames.IsProtected(name))
            .Except(gameBoostProcessNames, StringComparer.OrdinalIgnoreCase)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (gamesDirectProcessNames.Length > 0)
        {
            rules.Add(new TomlTable
            {
                ["match_process_name"] = ToTomlArray(gamesDirectProcessNames),
                ["action"] = Direct(),
            });
        }

        // Marathon profile suffixes take the game tunnel action, which targets the dedicated game
        // upstream if there is one, then the game adapter copy, else the active upstream.
        if (HasMarathonGameBoostProfile(inputs.GameBoost))
        {
            rules.Add(new TomlTable
            {
                ["match_domain_suffix"] = ToTomlArray(MarathonGameBoostProxySuffixes),
                ["action"] = GameTunnel(),
            });
        }

        // With an Endfield profile, only its entry hosts and CIDRs are tunneled through the game
        // action; its processes are left out of the process-wide game rule further down.
        if (hasEndfieldProfile)
        {
            rules.Add(new TomlTable
            {
                ["match_domain_suffix"] = ToTomlArray(ArknightsEndfieldEntryProxySuffixes),
                ["action"] = GameTunnel(),
            });
            rules.Add(new TomlTable
            {
                ["match_cidr"] = ToTomlArray(ArknightsEndfieldEntryProxyCidrs),
                ["action"] = GameTunnel(),
            });
        }

        // Anti-cheat, matchmaking QoS and game service suffixes go direct. The game services list
        // drops Steam or BattleNet domains when those are proxied.
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(AntiCheatDirectSuffixes),
            ["action"] = Direct(),
        });
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(GameMatchmakingQosDirectSuffixes),
            ["action"] = Direct(),
        });
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(GameServicesDirectSuffixes
                .Where(s => !inputs.ProxySteam || !SteamRouting.IsDomain(s))
                .Where(s => !inputs.ProxyBattleNet || !BattleNetRouting.IsDomain(s))),
            ["action"] = Direct(),
        });

        // Process-wide game tunnel for GameBoost processes, excluding the Endfield ones when that
        // profile is active.
        var gameBoostRoutingProcessNames = BuildGameBoostRoutingProcessNames(inputs.GameBoost);
        if (gameBoostRoutingProcessNames.Length > 0)
        {
            rules.Add(new TomlTable
            {
                ["match_process_name"] = ToTomlArray(gameBoostRoutingProcessNames),
                ["action"] = GameTunnel(),
            });
        }

        // ValveSteamDirectCidrs go direct even when ProxySteam is set, because only the domain and
        // process lists are filtered by that flag.
        rules.Add(new TomlTable
        {
            ["match_cidr"] = ToTomlArray(ValveSteamDirectCidrs),
            ["action"] = Direct(),
        });

        // Vendor suffixes go direct unless the user's proxy domains name them, a parent of them or
        // a child of them.
        var vendorDirectSuffixes = FilterAgainstUserProxyList(VendorDriverDirectSuffixes, inputs.ProxyDomains);
        if (vendorDirectSuffixes.Length > 0)
        {
            rules.Add(new TomlTable
            {
                ["match_domain_suffix"] = ToTomlArray(vendorDirectSuffixes),
                ["action"] = Direct(),
            });
        }

        // At most one of these branches applies. Proxy with ProxyAll adds the physical-split
        // direct list; Proxy with a proxy-only list adds the forced-direct seed and then the
        // user's tunnel suffixes. Other modes add neither.
        if (UsesRunetPhysicalSplit(inputs))
        {
            rules.Add(new TomlTable
            {
                ["match_domain_suffix"] = ToTomlArray(BuildProxyAllDirectSuffixes(inputs)),
                ["action"] = Direct(),
            });
        }
        else if (inputs.ConnectionMode == ConnectionMode.Proxy && isProxyOnlyList)
        {
            rules.Add(new TomlTable
            {
                ["match_domain_suffix"] = ToTomlArray(BuildProxyModeForcedDirectSuffixes()),
                ["action"] = Direct(),
            });

            // Tunnel suffixes exclude anything Proxy mode keeps direct, so a user entry ending in
            // .ru stays direct.
            var proxyOnlySuffixes = BuildProxyOnlyProxySuffixes(inputs);
            if (proxyOnlySuffixes.Length > 0)
            {
                rules.Add(new TomlTable
                {
                    ["match_domain_suffix"] = ToTomlArray(proxyOnlySuffixes),
                    ["action"] = Tunnel(),
                });
            }
        }

        // Messenger tunnels come after the mode-specific direct rules and before the private
        // ranges.
        AppendMessengerProxyRules(rules, ghostCloak, activeUpstreamId, forceChainEgress);

        // Loopback, RFC 1918 private and link-local IPv4 ranges go direct.
        rules.Add(new TomlTable
        {
            ["match_cidr"] = new TomlArray
            {
                "127.0.0.0/8",
                "10.0.0.0/8",
                "172.16.0.0/12",
                "192.168.0.0/16",
                "169.254.0.0/16",
            },
            ["action"] = Direct(),
        });

        if (inputs.AdblockEnabled)
        {
            // AdBlock allowlist: legitimate services minus Runet suffixes and minus anything given
            // a tunnel rule elsewhere, mapped to the same default action as unmatched traffic.
            var allowlist = ExcludeRunetSuffixes(LegitimateServiceAllowlistSuffixes)
                .Except(OpenAiFileProxySuffixes, StringComparer.OrdinalIgnoreCase)
                .Except(MessengerProxySuffixes, StringComparer.OrdinalIgnoreCase)
                .Except(AlwaysProxyServiceSuffixes, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (allowlist.Length > 0)
            {
                rules.Add(new TomlTable
                {
                    ["match_domain_suffix"] = ToTomlArray(allowlist),
                    ["action"] = BuildDefaultActionTable(isProxyOnlyList, ghostCloak, activeUpstreamId, forceChainEgress),
                });
            }

            // The blocklist comes from PiHoleDomainList with Runet suffixes removed, and it
            // follows the allowlist in the rules array.
            var blocklist = ExcludeRunetSuffixes(PiHoleCompatibleAdblockSuffixes);
            if (blocklist.Length > 0)
            {
                rules.Add(new TomlTable
                {
                    ["match_domain_suffix"] = ToTomlArray(blocklist),
                    ["action"] = Block(),
                });
            }
        }

        // Sanitizing runs last, so any conditional or computed list above can come out empty
        // without leaving a rule that has no matcher.
        SanitizeRoutingRules(rules);
        routing["rules"] = rules;
        return routing;
    }

    /// <summary>Drops rules that carry no non-empty matcher.</summary>
    private static void SanitizeRoutingRules(TomlTableArray rules)
    {
        // Walks backward so RemoveAt does not shift rules that have not been checked yet.
        for (var i = rules.Count - 1; i >= 0; i--)
        {
            if (!RuleHasMatcher(rules[i]))
            {
                rules.RemoveAt(i);
            }
        }
    }

    private static bool RuleHasMatcher(TomlTable rule)
    {
        foreach (var key in RuleMatcherKeys)
        {
            // A rule counts only if some matcher key holds a non-empty TomlArray; a key holding
            // any other value type does not count.
            if (rule.TryGetValue(key, out var value) && value is TomlArray { Count: > 0 })
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Default action: direct for proxy-only lists, otherwise the main tunnel action. It is also
    /// reused for the AdBlock allowlist rules, so allowed hosts route like unmatched ones.
    /// </summary>
    private static TomlTable BuildDefaultActionTable(
        bool isProxyOnlyList,
        SrspCredentials ghostCloak,
        string activeUpstreamId,
        bool forceChainEgress)
    {
        if (isProxyOnlyList)
        {
            return new TomlTable { ["kind"] = "direct" };
        }

        return BuildTunnelActionTable(ghostCloak, activeUpstreamId, forceChainEgress);
    }

    /// <summary>
    /// Relay credentials produce kind chain through the active upstream unless the egress fallback
    /// is forced; forced or non-relay cases produce kind proxy. Example: relay credentials that are
    /// not forced give chain via primary, and forced gives proxy via chain_egress.
    /// </summary>
    private static TomlTable BuildTunnelActionTable(
        SrspCredentials ghostCloak,
        string activeUpstreamId,
        bool forceChainEgress)
    {
        var kind = IsRelayChainCredentials(ghostCloak) && !forceChainEgress ? "chain" : "proxy";
        return new TomlTable
        {
            ["kind"] = kind,
            ["upstream"] = activeUpstreamId,
        };
    }

    private static TomlTable BuildGameBoostTunnelActionTable(
        SrspCredentials primaryGhostCloak,
        string activePrimaryUpstreamId,
        bool forceChainEgress,
        SrspCredentials? dedicatedGameGhostCloak,
        bool selectAdapter)
    {
        // A dedicated game outbound takes precedence and uses its own credentials to choose
        // between chain and proxy.
        if (dedicatedGameGhostCloak is not null)
        {
            return BuildTunnelActionTable(dedicatedGameGhostCloak, GameUpstreamId, forceChainEgress: false);
        }

        return BuildTunnelActionTable(
            primaryGhostCloak,
            selectAdapter ? GameUpstreamId : activePrimaryUpstreamId,
            forceChainEgress);
    }

    /// <summary>
    /// Shared by Render, which adds the game adapter copy, and by the routing game action, which
    /// targets it, so both sides agree on whether the game id exists.
    /// </summary>
    private static bool UsesGameAdapterSelection(SrspTomlInputs inputs)
    {
        return !inputs.LegacyDaemonCompatibility
               && inputs.GameBoost?.AutoGameAdapter == true
               && BuildGameBoostProcessNames(inputs.GameBoost).Length > 0;
    }

    private static TomlTable CopyUpstream(TomlTable source, string id)
    {
        // Shallow copy: top-level values are copied by reference, so nested arrays such as
        // alt_servers are shared between the source and the copy. Only id is replaced.
        var copy = new TomlTable();
        foreach (var pair in source)
        {
            copy[pair.Key] = pair.Value;
        }

        copy["id"] = id;
        return copy;
    }

    private static string[] BuildProxyOnlyProxySuffixes(SrspTomlInputs inputs)
    {
        // Default suffixes are built with a null user list, then again with the user's domains
        // when present, and the two results are merged. Normalization removes duplicates, and then
        // Steam, BattleNet and Proxy-mode direct suffixes are dropped.
        var suffixes = new List<string>(
            ProxyOnlyDefaults.BuildProxyOnlySuffixes(null, inputs.ProxyYouTube, inputs.ProxyTwitch));
        if (inputs.ProxyDomains is { Count: > 0 })
        {
            suffixes.AddRange(ProxyOnlyDefaults.BuildProxyOnlySuffixes(
                inputs.ProxyDomains.ToArray(),
                inputs.ProxyYouTube,
                inputs.ProxyTwitch));
        }

        return NormalizeRoutingSuffixes(suffixes)
            .Where(s => !SteamRouting.IsDomain(s))
            .Where(s => !BattleNetRouting.IsDomain(s))
            .Where(s => !IsProxyModeDirectSuffix(s))
            .ToArray();
    }

    private static void AppendMessengerProxyRules(
        TomlTableArray rules,
        SrspCredentials ghostCloak,
        string activeUpstreamId,
        bool forceChainEgress)
    {
        // The four messenger rules (domains, realtime processes, TelegramDcCidrs,
        // DiscordMediaCidrs) all use the main tunnel action, not a dedicated upstream.
        rules.Add(new TomlTable
        {
            ["match_domain_suffix"] = ToTomlArray(MessengerProxySuffixes),
            ["action"] = BuildTunnelActionTable(ghostCloak, activeUpstreamId, forceChainEgress),
        });
        rules.Add(new TomlTable
        {
            ["match_process_name"] = ToTomlArray(MessengerRealtimeProcessNames),
            ["action"] = BuildTunnelActionTable(ghostCloak, activeUpstreamId, forceChainEgress),
        });
        rules.Add(new TomlTable
        {
            ["match_cidr"] = ToTomlArray(TelegramDcCidrs),
            ["action"] = BuildTunnelActionTable(ghostCloak, activeUpstreamId, forceChainEgress),
        });
        rules.Add(new TomlTable
        {
            ["match_cidr"] = ToTomlArray(DiscordMediaCidrs),
            ["action"] = BuildTunnelActionTable(ghostCloak, activeUpstreamId, forceChainEgress),
        });
    }

    /// <summary>
    /// Base TUN bypass list: loopback, private and link-local ranges plus four single hosts.
    /// BuildTunTable appends resolved upstream addresses after these.
    /// </summary>
    private static readonly string[] TunBypassRoutes =
    [
        "127.0.0.0/8",
        "10.0.0.0/8",
        "172.16.0.0/12",
        "192.168.0.0/16",
        "169.254.0.0/16",
        "8.8.8.8/32",
        "1.1.1.1/32",
        "9.9.9.9/32",
        "77.88.8.8/32"
    ];

    /// <summary>
    /// CIDRs tunneled by the messenger rules; the list mixes IPv4 and IPv6 prefixes.
    /// </summary>
    private static readonly string[] TelegramDcCidrs =
    [
        "91.108.56.0/22",
        "91.108.4.0/22",
        "91.108.8.0/22",
        "91.108.16.0/22",
        "91.108.12.0/22",
        "149.154.160.0/20",
        "91.105.192.0/23",
        "91.108.20.0/22",
        "185.76.151.0/24",
        "2001:b28:f23d::/48",
        "2001:b28:f23f::/48",
        "2001:67c:4e8::/48",
        "2001:b28:f23c::/48",
        "2a0a:f280::/32"
    ];

    /// <summary>
    /// Tunneled by AppendMessengerProxyRules, and also subtracted from the AdBlock allowlist so
    /// these domains keep their tunnel rule.
    /// </summary>
    private static readonly string[] MessengerProxySuffixes =
    [
        "telegram.org", "telegram-cdn.org", "t.me", "telegra.ph", "telegram.me", "telegram.dog", "telesco.pe",
        "stel.com", "tg.dev", "contest.com", "quiz.directory", "tdesktop.com",
        "desktop.telegram.org", "web.telegram.org", "api.telegram.org",
        "dis.gd", "discord.com", "discord.gg", "discord.media", "discordapp.com", "discordapp.net",
        "discordcdn.com", "discordstatus.com", "discord.co", "discord.new", "discord.app",
        "discord.design", "discord.store", "discord.status", "discordmerch.com", "discordsez.com",
        "discordsays.com", "discordactivities.com", "discord-activities.com", "discordapp.io", "discordpartygames.com",
        "discord-attachments-uploads-prd.storage.googleapis.com",
        "whatsapp.com", "whatsapp.net", "wa.me", "fbcdn.net", "fbsbx.com",
        "zoom.us", "zoom.com", "zoomgov.com", "zoomcdn.com",
        "slack.com", "slack-msgs.com", "slackb.com", "slack-edge.com",
        "notion.so", "notion.site",
        "github.com", "githubusercontent.com", "githubassets.com", "github.io", "githubcopilot.com", "githubassets.com",
        "openai.com", "chat.openai.com", "api.openai.com", "auth.openai.com", "pay.openai.com",
        "platform.openai.com", "auth0.com", "cdn.auth0.com", "auth0.openai.com",
        "chatgpt.com", "www.chatgpt.com", "ab.chatgpt.com",
        "oaistatic.com", "cdn.oaistatic.com", "oaiusercontent.com", "files.oaiusercontent.com",
        "cursor.sh", "cursor.com", "cursorapi.com", "api5.cursor.sh",
        "anthropic.com", "claude.ai",
        "accounts.google.com", "googleapis.com", "gstatic.com",
        "teams.microsoft.com", "teams.live.com", "login.microsoftonline.com", "login.live.com", "outlook.com", "live.com",
        "workers.dev", "pages.dev", "cloudflareinsights.com", "vercel.app", "now.sh", "netlify.app"
    ];

    /// <summary>
    /// Tunneled by a fixed rule early in the rules array, and also removed from the AdBlock
    /// allowlist.
    /// </summary>
    private static readonly string[] OpenAiFileProxySuffixes =
    [
        "oaiusercontent.com",
        "files.oaiusercontent.com",
        "uploads.openai.com",
        "upload.openai.com",
        "files.openai.com",
        "persistent.oaistatic.com",
        "cdn.oaistatic.com"
    ];


    /// <summary>
    /// Used for a direct rule in every config, as the base of IsRunetSuffix and in the
    /// forced-direct seed. It is also added to the geo-local DNS suffixes when the shield is on.
    /// </summary>
    private static readonly string[] RunetDirectSuffixes =
    [
        "ru", "su", "рф", "xn--p1ai"
    ];

    /// <summary>
    /// Also read by IsProxyModeDirectSuffix, BuildProxyModeForcedDirectSuffixes and
    /// BuildPhysicalSplitDirectSuffixes, and added to the geo-local DNS suffixes when the shield is
    /// on.
    /// </summary>
    private static readonly string[] VkDirectSuffixes =
    [
        "vk.ru", "vk.com", "vk.me", "vkontakte.ru",
        "vk-cdn.net", "vkuser.net", "vkuseraudio.net", "userapi.com"
    ];

    /// <summary>RU products on .com/.net zones kept direct in Proxy mode.</summary>
    private static readonly string[] ProxyModeProductDirectSuffixes =
    [
        "coub.com", "figma.com", "figmausercontent.com", "figma.net",
        "bybit.com",
        "ozon.com", "ozonusercontent.com", "ozonstatic.com",
        "wbstatic.net",
        "avito.st", "avito.net",
        "yandex.net", "yandex.com", "yastatic.net",
        "my.com",
        "ggsel.com", "ggsel.net",
        "oo-ru-01.bitrix24.com", "bitrix24.com", "bitrix24.ru", "bitrix.info",
        "bitrixcdn.ru", "1c-bitrix.ru",
        "meet.google.com",
        "hostaway.storylane.io"
    ];

    /// <summary>Proxy-all mode: direct Russian services only, abroad goes through the tunnel.</summary>
    private static readonly string[] ProxyAllDirectSuffixes =
    [
        "ru", "su", "рф", "xn--p1ai",
        "coub.com", "figma.com", "figmausercontent.com", "figma.net",
        "bybit.com",
        "ozon.com", "ozonusercontent.com", "ozonstatic.com",
        "wbstatic.net",
        "avito.st", "avito.net",
        "yandex.net", "yandex.com", "yastatic.net",
        "my.com",
        "ggsel.com", "ggsel.net",
        "oo-ru-01.bitrix24.com", "bitrix24.com", "bitrix24.ru", "bitrix.info",
        "bitrixcdn.ru", "1c-bitrix.ru"
    ];

    /// <summary>
    /// YouTube/Twitch/Vimeo media CDNs that stay on the local ISP path when
    /// ProxyYouTube/ProxyTwitch are off (Proxy All only).
    /// </summary>
    private static readonly string[] YouTubeVideoDirectSuffixes =
    [
        "youtube.com",
        "googlevideo.com",
        "youtube-nocookie.com"
    ];

    /// <summary>
    /// Added to the physical-split direct list by BuildProxyAllDirectSuffixes when ProxyTwitch is
    /// off.
    /// </summary>
    private static readonly string[] TwitchVideoDirectSuffixes =
    [
        "twitch.tv",
        "ttvnw.net",
        "jtvnw.net",
        "twitchcdn.net"
    ];

    /// <summary>
    /// Added when either ProxyYouTube or ProxyTwitch is off.
    /// </summary>
    private static readonly string[] VimeoVideoDirectSuffixes =
    [
        "vimeo.com"
    ];

    /// <summary>
    /// Must stay declared above GeoLocalDnsSuffixes, which reads it in a static initializer. Static
    /// fields initialize in textual order, so moving it below would leave that initializer reading
    /// null.
    /// </summary>
    private static readonly string[] AntiCheatDirectSuffixes =
    [
        // Anti-cheat telemetry stays on the original IP path.
        "battleye.com",
        "easyanticheat.net",
        "eac-cdn.com",
        "eac-cdn.net",
        "steamcheckout.com",
        "valvesoftware.com",
        "activision.com",
        "callofduty.com"
    ];

    /// <summary>
    /// Same ordering rule as the anti-cheat list: GeoLocalDnsSuffixes is built from this array at
    /// type initialization. Steam or BattleNet entries are filtered out at use time when those are
    /// proxied.
    /// </summary>
    private static readonly string[] GameServicesDirectSuffixes =
    [
        // Game services stay DIRECT by default.
        "steampowered.com", "steamcommunity.com", "steamgames.com", "steamstatic.com",
        "steamcontent.com", "steamserver.net", "steamusercontent.com",
        "steam-chat.com",
        "steam-api.com",
        "steamcdn-a.akamaihd.net",
        "valvesoftware.com",
        "epicgames.com", "epicgames.dev", "epicgamescdn.com", "epicgameslauncher.com",
        "epicgames-download1.akamaized.net", "unrealengine.com", "fortnite.com",
        "xbox.com", "xboxlive.com", "xboxservices.com",
        "playstation.com", "playstation.net", "sonyentertainmentnetwork.com",
        "ea.com", "easports.com", "origin.com",
        "ubisoft.com", "ubi.com",
        "riotgames.com", "riotcdn.net",
        "battle.net", "blizzard.com",
        "rockstargames.com",
        "checus.com", "gryphline.com", "gryphlinegames.com", "hypergryph.com",
        "hypergryph.com.cn", "arknights.global", "arknights.com", "arknightsendfield.com",
        "hg-cdn.com", "hggslb.com", "dnse3.com", "pacloudflare.com", "gaming-sdk.com",
        "wetest.net", "ak-sys.net",
        "easy.ac", "easyanticheat.net", "eac-cdn.com", "eac-cdn.net",
        "battleye.com", "anticheatexpert.com"
    ];

    /// <summary>
    /// Process names paired with each of the three SevenDays tunnel rules.
    /// </summary>
    private static readonly string[] SevenDaysToDieProcessNames =
    [
        "7daystodie.exe",
        "7daystodie_eac.exe",
        "7dlauncher.exe"
    ];

    /// <summary>Public CDN fronts used by 7DTD's EOS SDK.</summary>
    private static readonly string[] SevenDaysEosTunnelSuffixes =
    [
        "d2hjvmnsrtrg65.cloudfront.net"
    ];

    /// <summary>Discord hosts tunneled for 7 Days to Die.</summary>
    private static readonly string[] SevenDaysDiscordTunnelSuffixes =
    [
        "discord.gg",
        "discord.com",
        "discordapp.com",
        "discordapp.net",
        "discord.media"
    ];

    /// <summary>
    /// Geo-local DNS suffixes resolved through the geo-local upstream.
    /// </summary>
    private static readonly string[] GeoLocalDnsSuffixes =
        GameServicesDirectSuffixes
            .Concat(AntiCheatDirectSuffixes)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Tunneled through the game action when a Marathon profile is detected.
    /// </summary>
    private static readonly string[] MarathonGameBoostProxySuffixes =
    [
        "bungie.net",
        "bungie.org",
        "bungie.com",
        "bungiestore.com",
        "bungie.services",
        "marathonthegame.com",
        "highwiregames.com",
        "deadorbit.net",
        "gravityshavings.net",
        "cloudflare.com",
        "cloudflare.net",
        "hwcdn.net",
        "unity.com",
        "unity3d.com",
        "steam-api.com",
        "steamcommunity.com",
        "epicgames.com",
        "xbox.com",
        "xboxlive.com",
        "microsoft.com",
        "live.com",
        "azureedge.net"
    ];

    /// <summary>
    /// Appended to the GameBoost process list for a Marathon profile, and also used to detect that
    /// profile from the configured process names.
    /// </summary>
    private static readonly string[] MarathonGameBoostProcessNames =
    [
        "marathon.exe",
        "marathoneac.exe",
        "marathon-win64-shipping.exe",
        "tapir.exe"
    ];

    /// <summary>
    /// Tunneled through the game action only when an Endfield profile is active.
    /// </summary>
    private static readonly string[] ArknightsEndfieldEntryProxySuffixes =
    [
        // Endfield entry, login and game-data hosts.
        "game-config.gryphline.com",
        "u8.gryphline.com",
        "binding-api-account-prod.gryphline.com",
        "event-log-api-data-platform-data-lake-prod.gryphline.com",
        "hg-cdn.com",
        "hggslb.com",
        "dnse3.com",
        "pacloudflare.com",
        "gaming-sdk.com",
        "wetest.net",
        "ak-sys.net",
        "aliyuncs.com",
        "aliyuncsslbintl.com"
    ];

    /// <summary>
    /// CIDR companions to the suffix list above, used under the same condition.
    /// </summary>
    private static readonly string[] ArknightsEndfieldEntryProxyCidrs =
    [
        // Observed Endfield entry and game-data edges.
        "104.18.4.149/32",
        "104.18.27.233/32",
        "43.106.15.151/32",
        "8.6.112.0/32"
    ];

    /// <summary>
    /// Valve Steam infrastructure CIDRs routed direct.
    /// </summary>
    private static readonly string[] ValveSteamDirectCidrs =
    [
        "155.133.0.0/16",
        "162.254.192.0/21",
        "185.25.180.0/22",
        "103.10.124.0/23",
        "146.66.152.0/21",
        "205.196.6.0/24",
        "103.28.54.0/24",
        "45.121.184.0/24"
    ];

    /// <summary>PlayFab QoS regions whose matchmaking probes stay direct.</summary>
    private static readonly string[] PlayFabQosRegions =
    [
        "eastus", "eastus2", "southcentralus", "westus", "westus2", "westus3",
        "westcentralus", "centralus", "northcentralus", "canadacentral", "canadaeast",
        "brazilsouth", "brazilsoutheast", "northeurope", "westeurope", "uksouth",
        "ukwest", "francecentral", "germanywestcentral", "norwayeast", "switzerlandnorth",
        "swedencentral", "polandcentral", "italynorth", "eastasia", "southeastasia",
        "japaneast", "japanwest", "koreacentral", "koreasouth", "centralindia",
        "southindia", "jioindiawest", "australiaeast", "australiasoutheast",
        "australiacentral", "southafricanorth", "southafricawest", "uaenorth",
        "uaecentral", "qatarcentral"
    ];

    /// <summary>
    /// Built at type initialization from PlayFabQosRegions, which must stay declared above it. Each
    /// region becomes one host, for example eastus gives mpsqosprod.eastus.cloudapp.azure.com.
    /// </summary>
    private static readonly string[] GameMatchmakingQosDirectSuffixes =
        PlayFabQosRegions
            .Select(static region => "mpsqosprod." + region + ".cloudapp.azure.com")
            .ToArray();

    /// <summary>
    /// Vendor driver hosts kept direct unless the user lists them for proxying.
    /// </summary>
    private static readonly string[] VendorDriverDirectSuffixes =
    [
        "eset.com",
        "demo.huion.cn",
        "huion.cn"
    ];

    /// <summary>
    /// Blocked in every config, whether or not AdBlock is enabled.
    /// </summary>
    private static readonly string[] AlwaysBlockedDomainSuffixes =
    [
        "disabled.invalid",
        "b.pub.network",
        "ipv6.msftncsi.com",
        "get-v6.2ip.io",
        "ipv6.internet.yandex.net",
        "hif-dliq.deepseek.com"
    ];

    /// <summary>
    /// Speed-test and downloader hosts routed direct.
    /// </summary>
    private static readonly string[] AlwaysDirectServiceSuffixes =
    [
        "meet.google.com",
        "korter.ge",
        "ggsel.com",
        "ggsel.net",
        "speedtest.net",
        "ookla.com",
        "ooklaserver.net",
        "speedtestcustom.com",
        "webtest.net",
        "kiirustest.telia.ee",
        "speedtest.stv.ee",
        "nopeus.dna.fi",
        // Claude Desktop updater/download hosts stay off the tunnel.
        "download.claude.ai",
        "downloads.claude.ai",
        "releases.claude.ai",
        "updates.claude.ai",
        "nspk.ru"
    ];

    /// <summary>
    /// Downloader/installer processes that bypass the tunnel.
    /// </summary>
    private static readonly string[] AlwaysDirectProcessNames =
    [
        "claude setup.exe",
        "claude-installer.exe",
        "claude-setup.exe",
        "claudeinstaller.exe",
        "claudesetup-x64.exe",
        "claudesetup.exe",
        "claudeupdater.exe"
    ];

    /// <summary>
    /// Hosts always sent through the tunnel.
    /// </summary>
    private static readonly string[] AlwaysProxyServiceSuffixes =
    [
        "storylane.io",
        "bsky.app", "bsky.social", "bsky.network",
        "aura.build",
        "supabase.co",
        "jsdelivr.net",
        "faceit.com", "roblox.com", "rbxcdn.com", "roblox-api.arkoselabs.com",
        "strpst.com", "sc-apps.com"
    ];

    /// <summary>
    /// Domain suffixes exempted from the AdBlock block list; they take the
    /// default action.
    /// </summary>
    private static readonly string[] LegitimateServiceAllowlistSuffixes =
    [
        "mail.ru", "imgsmail.ru", "mradx.net", "my.com", "vk.com", "vk.ru",
        "vk.me", "vk.cc", "userapi.com", "vk-cdn.net", "vkuseraudio.net", "vkuservideo.net",
        "mycdn.me", "ok.ru", "yandex.ru", "yandex.net", "yandex.com", "yastatic.net",
        "ya.ru", "gosuslugi.ru", "mos.ru", "nalog.ru", "pfr.gov.ru",
        "sberbank.ru", "sber.ru", "tinkoff.ru", "tbank.ru", "alfabank.ru",
        "vtb.ru", "gazprombank.ru", "raiffeisen.ru", "rshb.ru", "psbank.ru", "mkb.ru",
        "ozon.ru", "wildberries.ru", "wb.ru", "avito.ru", "hh.ru", "superjob.ru",
        "google.com", "googleapis.com", "gstatic.com", "gmail.com", "googlemail.com",
        "googleusercontent.com", "doubleclick.net", "googleads.g.doubleclick.net",
        "googlesyndication.com", "googleadservices.com", "googletagmanager.com",
        "google-analytics.com",
        "openai.com", "chat.openai.com", "api.openai.com", "auth.openai.com", "auth0.openai.com",
        "pay.openai.com", "platform.openai.com", "chatgpt.com", "www.chatgpt.com", "ab.chatgpt.com",
        "oaistatic.com", "cdn.oaistatic.com", "persistent.oaistatic.com", "oaiusercontent.com",
        "files.oaiusercontent.com", "uploads.openai.com", "upload.openai.com", "files.openai.com",
        "auth0.com", "cdn.auth0.com",
        "microsoft.com", "microsoftonline.com", "office.com", "office365.com", "live.com", "outlook.com",
        "msftncsi.com", "windowsupdate.com", "azure.com", "azureedge.net",
        "apple.com", "icloud.com", "mzstatic.com",
        "amazon.com", "amazonaws.com", "cloudfront.net", "primevideo.com", "twitch.tv",
        "yahoo.com", "proton.me", "protonmail.com", "dropbox.com", "box.com",
        "stripe.com", "stripe.network", "paypal.com", "paypalobjects.com", "braintreegateway.com", "braintreepayments.com",
        "adyen.com", "2checkout.com",
        "jsdelivr.net", "cdnjs.cloudflare.com", "bootstrapcdn.com", "jquery.com",
        "kling.ai", "klingai.com", "kwai.com", "kwai-pro.com", "kwaipros.com", "kuaishou.com", "kuaishou.cn",
        "apikuaishou.com", "gskwai.com", "kskwai.com", "kwaiselfcdn.com",
        "postmarkapp.com", "mailchimp.com", "sendgrid.net", "sendgrid.com", "mailgun.org", "mailgun.net",
        "sparkpost.com", "scorecardresearch.com", "top100.ru", "tns-counter.ru", "omtrdc.net", "demdex.net"
    ];

    /// <summary>
    /// Ordinal comparison is enough here because NormalizeTlsFingerprint lowercases before the
    /// lookup.
    /// </summary>
    private static readonly HashSet<string> KnownTlsFingerprints = new(StringComparer.Ordinal)
    {
        "chrome_120",
        "chrome_150",
        "firefox_121",
        "safari_17",
        "chrome_132_pq"
    };

    /// <summary>
    /// Keys that RuleHasMatcher treats as matchers; a rule in which none of them holds a non-empty
    /// array is dropped.
    /// </summary>
    private static readonly string[] RuleMatcherKeys =
    [
        "match_domain_exact",
        "match_domain_suffix",
        "match_domain",
        "match_domain_keyword",
        "match_cidr",
        "match_process_name",
        "match_port"
    ];

    /// <summary>
    /// Process names tunneled by AppendMessengerProxyRules, kept lowercase like the other process
    /// lists here.
    /// </summary>
    private static readonly string[] MessengerRealtimeProcessNames =
    [
        "discord.exe", "discordptb.exe", "discordcanary.exe", "discorddevelopment.exe",
        "telegram.exe", "whatsapp.exe", "signal.exe", "zoom.exe"
    ];

    /// <summary>
    /// Tunneled for every process by the messenger rules.
    /// </summary>
    private static readonly string[] DiscordMediaCidrs =
    [
        "66.22.192.0/18",
        "104.29.0.0/16",
        "35.217.0.0/16"
    ];

    /// <summary>Discord gateway range tunneled for 7 Days to Die.</summary>
    private static readonly string[] DiscordGatewayCidrs =
    [
        "162.159.128.0/19"
    ];

    /// <summary>
    /// Shared list from PiHoleDomainList, filtered against Runet suffixes before use.
    /// </summary>
    private static readonly IReadOnlyList<string> PiHoleCompatibleAdblockSuffixes =
        TelroRex.Core.Infrastructure.DnsFiltering.PiHoleDomainList.BuiltInBlockSuffixes;

    private static TomlArray ToTomlArray(IEnumerable<string> values)
    {
        // Creates a new TomlArray on each call, so no two rules share an array instance.
        var array = new TomlArray();
        foreach (var v in values)
        {
            array.Add(v);
        }

        return array;
    }

    /// <summary>
    /// Lowercases, strips empty/whitespace tokens and de-duplicates a process name
    /// allow-list so the generated TOML stays tight and the daemon's matcher
    /// doesn't need to do any of this work itself.
    /// </summary>
    internal static string[] NormalizeGameProcessNames(IEnumerable<string>? processNames)
    {
        // Null yields an empty array. Each name passes through
        // ProxyProtectedProcessNames.Normalize, blanks are dropped, and the rest are lowercased
        // and deduplicated in first-seen order.
        if (processNames is null)
        {
            return [];
        }

        return processNames
            .Select(ProxyProtectedProcessNames.Normalize)
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Select(static name => name.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string[] BuildGameBoostProcessNames(GameBoostConfig? gameBoost)
    {
        // Starts from the configured names and adds profile names: Marathon names as listed and
        // Endfield names after normalization. The combined list is then deduplicated.
        var processNames = NormalizeGameProcessNames(gameBoost?.ProcessNames);
        if (HasMarathonGameBoostProfile(gameBoost))
        {
            processNames = processNames.Concat(MarathonGameBoostProcessNames).ToArray();
        }

        if (HasArknightsEndfieldGameBoostProfile(gameBoost))
        {
            processNames = processNames.Concat(NormalizeGameProcessNames(GameProcessesDirect.ArknightsEndfieldProcessNames)).ToArray();
        }

        return processNames
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string[] BuildGameBoostRoutingProcessNames(GameBoostConfig? gameBoost)
    {
        var processNames = BuildGameBoostProcessNames(gameBoost);
        // Without an Endfield profile, this equals the GameBoost process list.
        if (!HasArknightsEndfieldGameBoostProfile(gameBoost))
        {
            return processNames;
        }

        // Endfield processes get entry-host rules instead of a process-wide
        // game rule.
        return processNames
            .Where(static name => !GameProcessesDirect.IsArknightsEndfieldProcessName(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool HasMarathonGameBoostProfile(GameBoostConfig? gameBoost)
    {
        if (gameBoost is null)
        {
            return false;
        }

        // A profile id of marathon (trimmed, any case), or any configured process found in
        // MarathonGameBoostProcessNames, enables the profile.
        if (gameBoost.ProfileIds?.Any(static id =>
                string.Equals(id?.Trim(), "marathon", StringComparison.OrdinalIgnoreCase)) is true)
        {
            return true;
        }

        var normalized = NormalizeGameProcessNames(gameBoost.ProcessNames);
        return normalized.Any(name => MarathonGameBoostProcessNames.Contains(name, StringComparer.OrdinalIgnoreCase));
    }

    private static bool HasArknightsEndfieldGameBoostProfile(GameBoostConfig? gameBoost)
    {
        if (gameBoost is null)
        {
            return false;
        }

        // Endfield detection is delegated to GameProcessesDirect, checking profile ids first and
        // then process names.
        if (gameBoost.ProfileIds?.Any(GameProcessesDirect.IsArknightsEndfieldProfileId) == true)
        {
            return true;
        }

        return GameProcessesDirect.ContainsArknightsEndfieldProcess(gameBoost.ProcessNames);
    }

    private static string FirstNonBlank(params string?[] values)
    {
        // Returns the first non-blank value, trimmed, or an empty string when all values are
        // blank.
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;
    }

    private static bool TryParseHostPort(string? endpoint, int defaultPort, out string host, out int port)
    {
        // Outputs start as an empty host and the default port. Bracketed hosts keep the text
        // inside the brackets and take a trailing :port only when it is valid. A single
        // unbracketed colon with a port in 1 to 65535 splits host and port, and any other
        // non-blank text is returned whole as the host. Only blank input returns false. Examples:
        // "[::1]:8443" gives ::1 and 8443, and "h:99999" gives host h:99999 with the default port.
        host = string.Empty;
        port = defaultPort;

        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return false;
        }

        var trimmed = endpoint.Trim();
        if (trimmed.StartsWith('['))
        {
            var close = trimmed.IndexOf(']');
            if (close > 1)
            {
                host = trimmed[1..close];
                var rest = trimmed[(close + 1)..];
                if (rest.StartsWith(':') && int.TryParse(rest[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var bracketPort)
                    && bracketPort is > 0 and <= 65535)
                {
                    port = bracketPort;
                }

                return true;
            }
        }

        var colon = trimmed.LastIndexOf(':');
        if (colon > 0
            && trimmed.IndexOf(':') == colon
            && int.TryParse(trimmed.AsSpan(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var endpointPort)
            && endpointPort is > 0 and <= 65535)
        {
            host = trimmed[..colon].Trim();
            port = endpointPort;
            return !string.IsNullOrWhiteSpace(host);
        }

        host = trimmed;
        return true;
    }

    internal static string NormalizeRoutingSuffix(string? raw)
    {
        // Removes one leading *. and then any leading dots, without lowercasing. Examples:
        // "*.a.test" and ".a.test" both give a.test, and blank input gives an empty string.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var suffix = raw.Trim();
        if (suffix.StartsWith("*.", StringComparison.Ordinal))
        {
            suffix = suffix[2..];
        }

        return suffix.TrimStart('.');
    }

    /// <summary>
    /// True when <paramref name="raw"/> is a Russian public-suffix label or a host inside one.
    /// </summary>
    internal static bool IsRunetSuffix(string? raw)
    {
        // Matches a Runet suffix exactly or as a dot-separated tail, case-insensitively: ru and
        // mail.ru match, while rus does not.
        var suffix = NormalizeRoutingSuffix(raw).TrimEnd('.');
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return false;
        }

        return RunetDirectSuffixes.Any(runet =>
            suffix.Equals(runet, StringComparison.OrdinalIgnoreCase)
            || suffix.EndsWith("." + runet, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when a domain suffix stays DIRECT in Proxy mode (Runet, VK, RU products).
    /// </summary>
    internal static bool IsProxyModeDirectSuffix(string? raw)
    {
        // A suffix qualifies when it equals, or ends with a dot plus, any Runet, VK or
        // ProxyModeProductDirectSuffixes entry.
        var suffix = NormalizeRoutingSuffix(raw).TrimEnd('.');
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return false;
        }

        return IsRunetSuffix(suffix)
               || VkDirectSuffixes.Any(direct =>
                   suffix.Equals(direct, StringComparison.OrdinalIgnoreCase)
                   || suffix.EndsWith("." + direct, StringComparison.OrdinalIgnoreCase))
               || ProxyModeProductDirectSuffixes.Any(direct =>
                   suffix.Equals(direct, StringComparison.OrdinalIgnoreCase)
                   || suffix.EndsWith("." + direct, StringComparison.OrdinalIgnoreCase));
    }

    private static string[] NormalizeRoutingSuffixes(IEnumerable<string?> raw)
    {
        // Normalizes, drops blanks and deduplicates case-insensitively, keeping the casing of the
        // first occurrence.
        return raw
            .Select(NormalizeRoutingSuffix)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string[] ExcludeRunetSuffixes(IEnumerable<string?> raw)
    {
        // After normalization, removes anything equal to or inside a Runet suffix.
        return NormalizeRoutingSuffixes(raw)
            .Where(s => !IsRunetSuffix(s))
            .ToArray();
    }

    /// <summary>
    /// Removes a default suffix when the user explicitly listed it or a parent/child
    /// (e.g. user <c>bitrix24.com</c> drops default <c>oo-ru-01.bitrix24.com</c>).
    /// </summary>
    private static string[] FilterAgainstUserProxyList(
        IReadOnlyList<string> defaults,
        IReadOnlyList<string>? userProxyDomains)
    {
        // No user domains, or only blank ones, returns a copy of the defaults. Matching works in
        // both directions, so a user entry that is a subdomain of a default removes that default
        // too.
        if (userProxyDomains is not { Count: > 0 })
        {
            return defaults.ToArray();
        }

        var normalizedUser = NormalizeRoutingSuffixes(userProxyDomains);
        if (normalizedUser.Length == 0)
        {
            return defaults.ToArray();
        }

        return defaults
            .Where(suffix => !normalizedUser.Any(user =>
                user.Equals(suffix, StringComparison.OrdinalIgnoreCase)
                || user.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase)
                || suffix.EndsWith("." + user, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    private static string[] BuildProxyAllDirectSuffixes(SrspTomlInputs inputs)
    {
        // Steam and BattleNet domains are removed when proxied, and video CDNs are added as direct
        // when their proxy toggle is off. Example: ProxyYouTube true and ProxyTwitch false adds
        // the Twitch and Vimeo lists but not the YouTube one.
        var direct = BuildPhysicalSplitDirectSuffixes().AsEnumerable();
        if (inputs.ProxySteam)
        {
            direct = direct.Where(s => !SteamRouting.IsDomain(s));
        }

        if (inputs.ProxyBattleNet)
        {
            direct = direct.Where(s => !BattleNetRouting.IsDomain(s));
        }

        if (!inputs.ProxyYouTube)
        {
            direct = direct.Concat(YouTubeVideoDirectSuffixes);
        }

        if (!inputs.ProxyTwitch)
        {
            direct = direct.Concat(TwitchVideoDirectSuffixes);
        }

        if (!inputs.ProxyYouTube || !inputs.ProxyTwitch)
        {
            direct = direct.Concat(VimeoVideoDirectSuffixes);
        }

        return NormalizeRoutingSuffixes(direct);
    }

    private static string[] BuildPhysicalSplitDirectSuffixes()
    {
        // The ProxyAll direct list plus the VK and ProxyModeDirectBypassDomains suffixes,
        // normalized.
        return NormalizeRoutingSuffixes(
            ProxyAllDirectSuffixes
                .Concat(VkDirectSuffixes)
                .Concat(ProxyModeDirectBypassDomains.GetSuffixes()));
    }

    /// <summary>
    /// Forced-direct seed for Proxy mode with a proxy-only list (Runet physical egress).
    /// </summary>
    internal static string[] BuildProxyModeForcedDirectSuffixes()
    {
        // Unlike the physical-split list, this seed includes the last two
        // ProxyModeProductDirectSuffixes entries, which ProxyAllDirectSuffixes lacks.
        return NormalizeRoutingSuffixes(
            RunetDirectSuffixes
                .Concat(VkDirectSuffixes)
                .Concat(ProxyModeProductDirectSuffixes));
    }

    internal static bool UsesRunetPhysicalSplit(SrspTomlInputs inputs)
    {
        // True only for Proxy mode with ProxyAll; it selects the physical-split direct rule in
        // routing.
        return inputs.ConnectionMode == ConnectionMode.Proxy
               && inputs.ProxyModePolicy == ProxyModePolicy.ProxyAll;
    }

    private static bool NeedsSplitDirectDns(SrspTomlInputs inputs)
    {
        // Equals IsTunBackedMode. Because the dns and tun tables are built only in TUN-backed
        // modes, it is true wherever they use it.
        return IsTunBackedMode(inputs);
    }

    internal static bool IsTunBackedMode(SrspTomlInputs inputs)
    {
        return IsTunBackedMode(inputs.ConnectionMode, inputs.ProxyModePolicy);
    }

    internal static bool IsTunBackedMode(ConnectionMode mode, ProxyModePolicy proxyModePolicy)
    {
        // Depends on the mode alone: Proxy, Vpn and SmartGameRouting count as TUN-backed, and any
        // other mode does not.
        return mode is ConnectionMode.Proxy or ConnectionMode.Vpn or ConnectionMode.SmartGameRouting;
    }

    private static TomlTable BuildDnsTable(SrspTomlInputs inputs)
    {
        // The DNS listener uses DnsListenAddress with the fixed port 53, and BuildTunTable passes
        // the same address, without the port, to the TUN as its DNS server. Fake-IP settings are
        // fixed at 65536 entries and a 3600 second TTL.
        var dns = new TomlTable
        {
            ["listen"] = inputs.DnsListenAddress + ":"
                + DefaultDnsListenPort.ToString(CultureInfo.InvariantCulture),
            ["upstream_direct"] = inputs.DnsShieldEnabled
                ? DnsShieldUpstreamDirectDns
                : DefaultUpstreamDirectDns,
            ["fake_ip_capacity"] = 65_536L,
            ["fake_ip_ttl_secs"] = 3_600L,
            ["fake_direct"] = false,
            ["split_direct_real_dns"] = NeedsSplitDirectDns(inputs),
        };

        if (!inputs.LegacyDaemonCompatibility)
        {
            // DNS-side Steam download offload applies only in Proxy mode, when Steam is not
            // proxied and the GameBoost option is on.
            if (inputs.ConnectionMode == ConnectionMode.Proxy
                && !inputs.ProxySteam
                && inputs.GameBoost?.OffloadSteamDownloads == true)
            {
                dns["steam_download_offload"] = true;
            }
            dns["upstream_proxy"] = DnsShieldUpstreamDirectDns;
            dns["tunnel_direct"] = true;
            dns["allow_plaintext_fallback"] = false;
            // Geo-local suffixes exclude proxied Steam and BattleNet domains. With the shield on
            // they also include Runet, VK and the extra suffixes from BuildGeoLocalSuffixes.
            dns["geo_local_suffixes"] = ToTomlArray(
                BuildGeoLocalSuffixes(inputs.DnsShieldEnabled)
                    .Where(s => !inputs.ProxySteam || !SteamRouting.IsDomain(s))
                    .Where(s => !inputs.ProxyBattleNet || !BattleNetRouting.IsDomain(s)));
            dns["upstream_geo_local"] = DefaultUpstreamDirectDns;
        }

        return dns;
    }

    private static TomlTable BuildTunTable(SrspTomlInputs inputs, VpnServerEntity server, SrspCredentials ghostCloak)
    {
        // Starts from the fixed list and adds each resolved /32 route once: the primary first,
        // then the dedicated game, shopping and Kimi servers when their flag, server and
        // credentials are all set.
        var bypassRoutes = new List<string>(TunBypassRoutes);
        foreach (var route in CollectUpstreamBypassCidrs(server, ghostCloak))
        {
            if (!bypassRoutes.Contains(route, StringComparer.Ordinal))
            {
                bypassRoutes.Add(route);
            }
        }

        if (inputs.GameBoost?.UsesDedicatedOutbound == true
            && inputs.GameBoost.DedicatedServer is not null
            && inputs.GameBoost.DedicatedCredentials is not null)
        {
            // Resolving the dedicated credentials can throw for unsupported responses, just as it
            // does in Render.
            var dedicatedCloak = ResolveGhostCloakCredentials(inputs.GameBoost.DedicatedCredentials);
            foreach (var route in CollectUpstreamBypassCidrs(inputs.GameBoost.DedicatedServer, dedicatedCloak))
            {
                if (!bypassRoutes.Contains(route, StringComparer.Ordinal))
                {
                    bypassRoutes.Add(route);
                }
            }
        }

        if (inputs.ShoppingBoost?.UsesDedicatedOutbound == true
            && inputs.ShoppingBoost.DedicatedServer is not null
            && inputs.ShoppingBoost.DedicatedCredentials is not null)
        {
            var dedicatedCloak = ResolveGhostCloakCredentials(inputs.ShoppingBoost.DedicatedCredentials);
            foreach (var route in CollectUpstreamBypassCidrs(inputs.ShoppingBoost.DedicatedServer, dedicatedCloak))
            {
                if (!bypassRoutes.Contains(route, StringComparer.Ordinal))
                {
                    bypassRoutes.Add(route);
                }
            }
        }

        if (inputs.KimiRoute?.UsesDedicatedOutbound == true
            && inputs.KimiRoute.DedicatedServer is not null
            && inputs.KimiRoute.DedicatedCredentials is not null)
        {
            var dedicatedCloak = ResolveGhostCloakCredentials(inputs.KimiRoute.DedicatedCredentials);
            foreach (var route in CollectUpstreamBypassCidrs(inputs.KimiRoute.DedicatedServer, dedicatedCloak))
            {
                if (!bypassRoutes.Contains(route, StringComparer.Ordinal))
                {
                    bypassRoutes.Add(route);
                }
            }
        }

        // mtu is widened to long like the other TOML integers, and split_direct mirrors
        // split_direct_real_dns in the dns table.
        return new TomlTable
        {
            ["enabled"] = true,
            ["interface_name"] = inputs.TunInterfaceName,
            ["address"] = inputs.TunAddress,
            ["mtu"] = (long)inputs.TunMtu,
            ["split_direct"] = NeedsSplitDirectDns(inputs),
            ["dns_servers"] = new TomlArray { inputs.DnsListenAddress },
            ["bypass_routes"] = ToTomlArray(bypassRoutes.ToArray()),
        };
    }
}
