using System.Text.Json.Serialization;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Local tunnel mode chosen for the current session.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SrspTunnelMode>))]
public enum SrspTunnelMode
{
    /// <summary>
    /// The JSON name "proxy" is written and read in place of the member name.
    /// </summary>
    [JsonStringEnumMemberName("proxy")]
    Proxy,

    /// <summary>
    /// The JSON name "tun" is written and read in place of the member name.
    /// </summary>
    [JsonStringEnumMemberName("tun")]
    Tun,
}
