using System.Text.Json.Serialization;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Byte totals the daemon has carried since it started, from its status report.
/// </summary>
public sealed record SrspTransportCounters
{
    [JsonPropertyName("bytes_up")]            public ulong BytesUp { get; init; }
    [JsonPropertyName("bytes_down")]          public ulong BytesDown { get; init; }
}
