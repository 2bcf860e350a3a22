// ---------------------------------------------------------------------------
// Configuration model for sing-box, serialized to config.json.
// ---------------------------------------------------------------------------

using System.Text.Json.Serialization;

namespace TelroRex.Core.Infrastructure.SingBox;

// ---------------------------------------------------------------------------
// Root shape
// ---------------------------------------------------------------------------
public sealed class SingBoxConfig
{
    /// <summary>
    /// The required modifier forces every object initializer to set Log, Dns, Inbounds, Outbounds
    /// and Route, and System.Text.Json treats required members as mandatory when reading.
    /// </summary>
    [JsonPropertyName("log")]
    public required LogConfig Log { get; init; }

    [JsonPropertyName("dns")]
    public required DnsConfig Dns { get; init; }

    /// <summary>
    /// Inbounds are typed as object, so System.Text.Json writes each element by its runtime type,
    /// letting differently shaped objects share one array.
    /// </summary>
    [JsonPropertyName("inbounds")]
    public required object[] Inbounds { get; init; }

    /// <summary>
    /// Outbounds use the same object typing as Inbounds, so each element is written by its runtime
    /// type.
    /// </summary>
    [JsonPropertyName("outbounds")]
    public required object[] Outbounds { get; init; }

    [JsonPropertyName("route")]
    public required RouteConfig Route { get; init; }

    /// <summary>
    /// Experimental need not be set, but unlike the Final and DefaultDomainResolver properties it
    /// carries no WhenWritingNull condition here.
    /// </summary>
    [JsonPropertyName("experimental")]
    public object? Experimental { get; init; }
}

// ---------------------------------------------------------------------------
// Log
// ---------------------------------------------------------------------------
public sealed class LogConfig
{
    /// <summary>
    /// Level is written exactly as given, and nothing in this model checks its value.
    /// </summary>
    [JsonPropertyName("level")]
    public required string Level { get; init; }

    /// <summary>
    /// Timestamp defaults to true, so an initializer that leaves it out still writes true.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public bool Timestamp { get; init; } = true;
}

// ---------------------------------------------------------------------------
// DNS
// ---------------------------------------------------------------------------
public sealed class DnsConfig
{
    /// <summary>
    /// Servers and Rules hold object elements, serialized by runtime type like the root arrays.
    /// </summary>
    [JsonPropertyName("servers")]
    public required object[] Servers { get; init; }

    [JsonPropertyName("rules")]
    public required object[] Rules { get; init; }

    /// <summary>
    /// Prefer IPv4 strategy.
    /// </summary>
    [JsonPropertyName("strategy")]
    public string Strategy { get; init; } = "prefer_ipv4";

    /// <summary>
    /// Both cache flags default to false and are still written as false, since neither has an
    /// ignore condition.
    /// </summary>
    [JsonPropertyName("disable_cache")]
    public bool DisableCache { get; init; } = false;

    [JsonPropertyName("disable_expire")]
    public bool DisableExpire { get; init; } = false;

    /// <summary>
    /// Fallback / default DNS server tag; omitted when null.
    /// </summary>
    [JsonPropertyName("final")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Final { get; init; }
}

// ---------------------------------------------------------------------------
// Route
// ---------------------------------------------------------------------------
public sealed class RouteConfig
{
    /// <summary>
    /// Interface auto-detection defaults to off and is written even when left unset.
    /// </summary>
    [JsonPropertyName("auto_detect_interface")]
    public bool AutoDetectInterface { get; init; } = false;

    /// <summary>
    /// Bootstrap resolver for resolving outbound domain names; omitted when null.
    /// </summary>
    [JsonPropertyName("default_domain_resolver")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? DefaultDomainResolver { get; init; }

    /// <summary>
    /// Default outbound — everything not matched by a rule goes here.
    /// </summary>
    [JsonPropertyName("final")]
    public required string Final { get; init; }

    /// <summary>
    /// Routing rules.
    /// </summary>
    [JsonPropertyName("rules")]
    public required object[] Rules { get; init; }
}
