/*
 * Immutable records that map a tunnel status report and its per-upstream entries to snake_case
 * JSON field names through System.Text.Json attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelroRex.Core.Infrastructure.Srsp;

public sealed record SrspStatusReport
{
    [JsonPropertyName("active")]              public bool Active { get; init; }
    [JsonPropertyName("mode")]                public SrspTunnelMode Mode { get; init; }
    [JsonPropertyName("default_action")]      public string DefaultAction { get; init; } = string.Empty;
    /// <summary>
    /// Starts as an empty array, so a report whose JSON omits "upstreams" still gives a non-null
    /// list to iterate.
    /// </summary>
    [JsonPropertyName("upstreams")]           public IReadOnlyList<SrspUpstreamReport> Upstreams { get; init; } = Array.Empty<SrspUpstreamReport>();
    /// <summary>
    /// Nullable, and nothing in these records ties it to an Id in Upstreams.
    /// </summary>
    [JsonPropertyName("active_upstream_id")]  public string? ActiveUpstreamId { get; init; }
    [JsonPropertyName("transport_counters")]  public SrspTransportCounters TransportCounters { get; init; } = new();
    [JsonPropertyName("gameboost_warning")]   public string? GameBoostWarning { get; init; }
}

public sealed record SrspUpstreamReport
{
    [JsonPropertyName("id")]                  public string Id { get; init; } = string.Empty;
    [JsonPropertyName("server")]              public string Server { get; init; } = string.Empty;
    [JsonPropertyName("warm_connections")]    public uint WarmConnections { get; init; }
    [JsonPropertyName("last_error")]          public string? LastError { get; init; }
    /// <summary>
    /// Stays "standard" when the JSON has no "tls_mode" field.
    /// </summary>
    [JsonPropertyName("tls_mode")]            public string TlsMode { get; init; } = "standard";
}
