using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelroRex.Core.Domain;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Infrastructure.Api;

/// <summary>
/// Shape of the server-list reply; the list is read as sent, with no empty default, so a reply
/// without "servers" leaves it null.
/// </summary>
internal sealed class ServersApiResponse
{
    [JsonPropertyName("servers")]
    public List<ServerDto> Servers { get; init; }
}

/// <summary>
/// Connection reply carrying one block per protocol; any block absent from the JSON stays null, so
/// callers must check each before use.
/// </summary>
internal sealed class ConnectionApiResponse
{
    [JsonPropertyName("expires_at")]
    public DateTime ExpiresAt { get; init; }

    /// <summary>
    /// Names which of the protocol blocks below the server wants used.
    /// </summary>
    [JsonPropertyName("preferred_protocol")]
    public string PreferredProtocol { get; init; }

    [JsonPropertyName("hysteria2")]
    public Hysteria2Dto Hysteria2 { get; init; }

    [JsonPropertyName("tuic")]
    public TuicDto Tuic { get; init; }

    [JsonPropertyName("vless")]
    public VlessDto Vless { get; init; }

    [JsonPropertyName("srsp")]
    public SrspDto Srsp { get; init; }
}

internal sealed class Hysteria2Dto
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("password")]
    public string Password { get; init; } = string.Empty;

    [JsonPropertyName("sni")]
    public string Sni { get; init; } = string.Empty;

    /// <summary>
    /// Obfs and its password carry no default, unlike the fields above, so they stay null when the
    /// server omits them.
    /// </summary>
    [JsonPropertyName("obfs")]
    public string Obfs { get; init; }

    [JsonPropertyName("obfs_password")]
    public string ObfsPassword { get; init; }
}

internal sealed class TuicDto
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; init; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; init; } = string.Empty;

    [JsonPropertyName("sni")]
    public string Sni { get; init; }
}

internal sealed class VlessDto
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; init; } = string.Empty;

    [JsonPropertyName("flow")]
    public string Flow { get; init; } = string.Empty;

    [JsonPropertyName("sni")]
    public string Sni { get; init; }

    [JsonPropertyName("public_key")]
    public string PublicKey { get; init; }

    [JsonPropertyName("short_id")]
    public string ShortId { get; init; }
}

/// <summary>
/// One server of the server-list reply; status and protocols arrive as lowercase names
/// ("online", "srsp").
/// </summary>
internal sealed class ServerDto
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("location")]
    public string Location { get; init; } = string.Empty;

    [JsonPropertyName("country_code")]
    public string CountryCode { get; init; } = string.Empty;

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("priority")]
    public int Priority { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; }

    [JsonPropertyName("load_percentage")]
    public int? LoadPercentage { get; init; }

    [JsonPropertyName("active_users")]
    public int? ActiveUsers { get; init; }

    [JsonPropertyName("protocols")]
    public List<string> Protocols { get; init; }

    [JsonPropertyName("egress_country_code")]
    public string EgressCountryCode { get; init; }
}

/// <summary>
/// SRSP block of the connection reply; the fields of SrspCredentials in snake_case.
/// </summary>
internal sealed class SrspDto
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = string.Empty;

    [JsonPropertyName("port")]
    public int Port { get; init; }

    [JsonPropertyName("uuid")]
    public string Uuid { get; init; } = string.Empty;

    [JsonPropertyName("transport_mode")]
    public string TransportMode { get; init; }

    [JsonPropertyName("server_name")]
    public string ServerName { get; init; }

    [JsonPropertyName("masquerade_domain")]
    public string MasqueradeDomain { get; init; }

    [JsonPropertyName("public_key")]
    public string PublicKey { get; init; }

    [JsonPropertyName("reality_public_key")]
    public string RealityPublicKey { get; init; }

    [JsonPropertyName("reality_public_key_next")]
    public string RealityPublicKeyNext { get; init; }

    [JsonPropertyName("tls_fingerprint")]
    public string TlsFingerprint { get; init; }

    [JsonPropertyName("alt_servers")]
    public List<string> AltServers { get; init; }

    [JsonPropertyName("chain_egress")]
    public string ChainEgress { get; init; }

    [JsonPropertyName("chain_egress_mode")]
    public string ChainEgressMode { get; init; }

    [JsonPropertyName("chain_egress_public_key")]
    public string ChainEgressPublicKey { get; init; }

    [JsonPropertyName("chain_egress_public_key_next")]
    public string ChainEgressPublicKeyNext { get; init; }

    [JsonPropertyName("chain_egress_masquerade_domain")]
    public string ChainEgressMasqueradeDomain { get; init; }

    [JsonPropertyName("chain_egress_sni")]
    public string ChainEgressSni { get; init; }

    [JsonPropertyName("role")]
    public string Role { get; init; }

    [JsonPropertyName("canonical_session_enabled")]
    public bool? CanonicalSessionEnabled { get; init; }
}

/// <summary>
/// Key material for request signing; the JSON name "hmac_key" maps to the shorter property Key.
/// </summary>
internal sealed class HmacKeyResponse
{
    [JsonPropertyName("key_id")]
    public string KeyId { get; init; }

    [JsonPropertyName("hmac_key")]
    public string Key { get; init; }
}

/// <summary>
/// Both "token" and "access_token" are read, so either reply shape fills a field; the other stays
/// null.
/// </summary>
internal sealed class LoginResponse
{
    [JsonPropertyName("token")]
    public string Token { get; init; }

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; }
}

internal sealed class GoogleNativeStartResponse
{
    [JsonPropertyName("url")]
    public string Url { get; init; }

    [JsonPropertyName("flow_id")]
    public string FlowId { get; init; }

    /// <summary>
    /// Poll interval arrives in milliseconds and is 0 when the field is missing.
    /// </summary>
    [JsonPropertyName("poll_interval_ms")]
    public int PollIntervalMs { get; init; }
}

/// <summary>
/// This flow uses camelCase JSON names, unlike the snake_case Google replies.
/// </summary>
internal sealed class SrsIdNativeStartResponse
{
    [JsonPropertyName("beginUrl")]
    public string BeginUrl { get; init; }

    [JsonPropertyName("pollToken")]
    public string PollToken { get; init; }

    [JsonPropertyName("pollIntervalMs")]
    public int PollIntervalMs { get; init; }
}

/// <summary>
/// Status drives the poll loop; Token and RefreshToken are only set once it succeeds, Error only on
/// failure.
/// </summary>
internal sealed class SrsIdNativePollResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; }

    [JsonPropertyName("token")]
    public string Token { get; init; }

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; init; }

    [JsonPropertyName("error")]
    public string Error { get; init; }
}

internal sealed class GoogleNativePollResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; }

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; }

    [JsonPropertyName("email")]
    public string Email { get; init; }

    [JsonPropertyName("error_code")]
    public string ErrorCode { get; init; }
}

public sealed class VpnApiOptions
{
    /// <summary>
    /// Default host used when configuration supplies none.
    /// </summary>
    public string BaseUrl { get; set; } = "https://api.vpn-service.example";
    public string DesktopClientSecret { get; set; }
    /// <summary>
    /// Both values are plain integers taken as set; nothing here checks they are positive.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    public int RetryCount { get; set; } = 3;
}

/// <summary>Thrown when the API requires two-factor authentication.</summary>
public sealed class TwoFactorRequiredException : Exception
{
    public TwoFactorRequiredException() : base("Two-factor authentication required")
    {
    }
}

/// <summary>
/// Latency measurements for game boost; Results defaults to empty so a missing field never yields
/// null.
/// </summary>
public sealed class BoostMeasureResponse
{
    [JsonPropertyName("results")]
    public IReadOnlyList<BoostMeasureResult> Results { get; init; } = Array.Empty<BoostMeasureResult>();

    [JsonPropertyName("cached")]
    public bool Cached { get; init; }

    /// <summary>
    /// Read as a whole number; the unit is not stated in the reply itself.
    /// </summary>
    [JsonPropertyName("cache_ttl")]
    public long CacheTtl { get; init; }
}

public sealed class BoostMeasureResult
{
    [JsonPropertyName("server_id")]
    public string ServerId { get; init; } = string.Empty;

    [JsonPropertyName("latency_ms")]
    public double LatencyMs { get; init; }

    [JsonPropertyName("jitter_ms")]
    public double JitterMs { get; init; }

    [JsonPropertyName("loss_pct")]
    public double LossPct { get; init; }

    /// <summary>
    /// Held as a raw long, with no conversion to a date.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public long Timestamp { get; init; }
}

public sealed class BoostRouteStepResponse
{
    [JsonPropertyName("server_id")]
    public string ServerId { get; init; } = string.Empty;

    [JsonPropertyName("protocol")]
    public string Protocol { get; init; } = string.Empty;

    /// <summary>
    /// Falls back to "GamingStrict" when the server gives no profile.
    /// </summary>
    [JsonPropertyName("route_profile")]
    public string RouteProfile { get; init; } = "GamingStrict";
}

public sealed class BoostAiRouteResponse
{
    [JsonPropertyName("server_id")]
    public string ServerId { get; init; } = string.Empty;

    /// <summary>
    /// Primary and FallbackChain have no defaults and are null when absent.
    /// </summary>
    [JsonPropertyName("primary")]
    public BoostRouteStepResponse Primary { get; init; }

    [JsonPropertyName("fallback_chain")]
    public IReadOnlyList<BoostRouteStepResponse> FallbackChain { get; init; }

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// Kept as raw JSON; a missing field leaves a default JsonElement whose ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("metrics")]
    public JsonElement Metrics { get; init; }
}

public sealed class SplitTrafficConfigResponse
{
    [JsonPropertyName("discord_server_id")]
    public string DiscordServerId { get; init; }

    [JsonPropertyName("games_server_id")]
    public string GamesServerId { get; init; }

    [JsonPropertyName("streaming_server_id")]
    public string StreamingServerId { get; init; }

    [JsonPropertyName("social_server_id")]
    public string SocialServerId { get; init; }

    [JsonPropertyName("default_server_id")]
    public string DefaultServerId { get; init; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    /// <summary>
    /// Both "gaming_domains" and "games_domains" are read as separate lists; each is empty when
    /// omitted.
    /// </summary>
    [JsonPropertyName("gaming_domains")]
    public IReadOnlyList<string> GamingDomains { get; init; } = Array.Empty<string>();

    [JsonPropertyName("games_domains")]
    public IReadOnlyList<string> GamesDomains { get; init; } = Array.Empty<string>();

    [JsonPropertyName("streaming_domains")]
    public IReadOnlyList<string> StreamingDomains { get; init; } = Array.Empty<string>();

    [JsonPropertyName("social_domains")]
    public IReadOnlyList<string> SocialDomains { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Request mirrors the reply's server ids and switch but sends no domain lists.
/// </summary>
public sealed class SplitTrafficConfigRequest
{
    [JsonPropertyName("discord_server_id")]
    public string DiscordServerId { get; init; }

    [JsonPropertyName("games_server_id")]
    public string GamesServerId { get; init; }

    [JsonPropertyName("streaming_server_id")]
    public string StreamingServerId { get; init; }

    [JsonPropertyName("social_server_id")]
    public string SocialServerId { get; init; }

    [JsonPropertyName("default_server_id")]
    public string DefaultServerId { get; init; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }
}

/// <summary>
/// Traffic byte counts sent up; long allows totals beyond 2 GiB.
/// </summary>
internal sealed class TrafficTelemetryIngestDto
{
    [JsonPropertyName("bytes_up")]
    public long BytesUp { get; init; }

    [JsonPropertyName("bytes_down")]
    public long BytesDown { get; init; }
}
