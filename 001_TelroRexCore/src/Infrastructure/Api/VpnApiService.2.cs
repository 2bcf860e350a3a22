using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelroRex.Core.Application.Interfaces;
using TelroRex.Core.Application.Models;
using TelroRex.Core.Domain;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Infrastructure.Api;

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
