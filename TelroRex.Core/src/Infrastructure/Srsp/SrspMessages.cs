/*
 * Defines the SRSP messages as request and response record families, each concrete record
 * returning a constant Kind string. Serializing either family goes through the converter named on
 * its abstract base, so messages are read and written as SrspRequest or SrspResponse.
 */
using System.Text.Json.Serialization;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Base marker for SRSP requests. Wire form: <c>{"kind":"...", ...fields}</c>.
/// </summary>
[JsonConverter(typeof(SrspRequestJsonConverter))]
public abstract record SrspRequest
{
    /// <summary>
    /// Each subtype returns a constant here, and being a computed property it is not a positional
    /// parameter of any record.
    /// </summary>
    public abstract string Kind { get; }
}

public sealed record SrspRequestPing : SrspRequest
{
    public override string Kind => "ping";
}

public sealed record SrspRequestStatus : SrspRequest
{
    public override string Kind => "status";
}

public sealed record SrspRequestSetActive(bool Active) : SrspRequest
{
    public override string Kind => "set_active";
}

public sealed record SrspRequestSetMode(SrspTunnelMode Mode) : SrspRequest
{
    public override string Kind => "set_mode";
}

public sealed record SrspRequestQuit : SrspRequest
{
    public override string Kind => "quit";
}

/// <summary>
/// Base marker for SRSP responses. Wire form: <c>{"kind":"...", ...fields}</c>.
/// </summary>
[JsonConverter(typeof(SrspResponseJsonConverter))]
public abstract record SrspResponse
{
    public abstract string Kind { get; }
}

public sealed record SrspResponsePong : SrspResponse
{
    public override string Kind => "pong";
}

public sealed record SrspResponseStatus(SrspStatusReport Report) : SrspResponse
{
    /// <summary>
    /// The kind "status" also names SrspRequestStatus, so the kind text alone does not tell a
    /// request from a response; the base type being read decides.
    /// </summary>
    public override string Kind => "status";
}

public sealed record SrspResponseOk : SrspResponse
{
    public override string Kind => "ok";
}

public sealed record SrspResponseErr(string Message) : SrspResponse
{
    public override string Kind => "err";
}
