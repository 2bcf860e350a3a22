/*
 * Success response holding the flight_incidents JSON body in Report.
 */
using System.Text.Json;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>flight_incidents 的 JSON 正文成功响应。</summary>
public sealed record SrspResponseFlightIncidents(JsonElement Report) : SrspResponse
{
    /// <summary>
    /// Same Kind string as its request.
    /// </summary>
    public override string Kind => "flight_incidents";
}
