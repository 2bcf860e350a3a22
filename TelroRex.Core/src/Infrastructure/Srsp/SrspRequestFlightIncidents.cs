/*
 * Request that adds no data of its own to SrspRequest.
 */
namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>flight_incidents 请求。</summary>
public sealed record SrspRequestFlightIncidents : SrspRequest
{
    /// <summary>
    /// Same string as the matching response's Kind.
    /// </summary>
    public override string Kind => "flight_incidents";
}
