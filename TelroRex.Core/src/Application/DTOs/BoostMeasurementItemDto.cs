using System.Text.Json.Serialization;

namespace TelroRex.Core.Application.DTOs;

/// <summary>
/// One server's link-quality sample measured on this machine.
/// </summary>
public sealed class BoostMeasurementItemDto
{
    [JsonPropertyName("server_id")]
    public string ServerId { get; init; } = string.Empty;

    [JsonPropertyName("latency_ms")]
    public double LatencyMs { get; init; }

    [JsonPropertyName("jitter_ms")]
    public double JitterMs { get; init; }

    [JsonPropertyName("loss_pct")]
    public double LossPct { get; init; }
}
