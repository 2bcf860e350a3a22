/*
 * Request that adds no data of its own to SrspRequest.
 */
namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>connection_diagnostics 请求。</summary>
public sealed record SrspRequestConnectionDiagnostics : SrspRequest
{
    /// <summary>
    /// Same string as the matching response's Kind.
    /// </summary>
    public override string Kind => "connection_diagnostics";
}
