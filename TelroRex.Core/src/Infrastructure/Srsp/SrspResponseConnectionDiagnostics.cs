/*
 * Success response holding the connection_diagnostics JSON body in Bundle.
 */
using System.Text.Json;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>connection_diagnostics 的 JSON 正文成功响应。</summary>
public sealed record SrspResponseConnectionDiagnostics(JsonElement Bundle) : SrspResponse
{
    /// <summary>
    /// Same Kind string as its request.
    /// </summary>
    public override string Kind => "connection_diagnostics";
}
