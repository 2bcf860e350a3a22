/*
 * Converts SRSP requests to and from JSON objects tagged by a "kind" string, with one request
 * subtype per kind. Read dispatches on that tag and reads "active" or "mode" only for the two
 * kinds that carry data; Write emits the same tag and fields, so both sides must change together.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelroRex.Core.Infrastructure.Srsp;

internal sealed class SrspRequestJsonConverter : JsonConverter<SrspRequest>
{
    public override SrspRequest Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    )
    {
        // Buffering the whole object lets properties be read in any order, so "active" may come
        // before "kind".
        using var doc = JsonDocument.ParseValue(ref reader);
        var element = doc.RootElement;
        // A JSON null kind gives the JsonException; an absent kind makes GetProperty throw
        // KeyNotFoundException instead.
        var kind =
            element.GetProperty("kind").GetString()
            ?? throw new JsonException("missing 'kind'");
        return kind switch
        {
            "ping" => new SrspRequestPing(),
            "status" => new SrspRequestStatus(),
            "connection_diagnostics" => new SrspRequestConnectionDiagnostics(),
            "flight_incidents" => new SrspRequestFlightIncidents(),
            "set_active" => new SrspRequestSetActive(
                element.GetProperty("active").GetBoolean()
            ),
            "set_mode" => new SrspRequestSetMode(
                ParseMode(element.GetProperty("mode").GetString()!)
            ),
            "quit" => new SrspRequestQuit(),
            _ => throw new JsonException($"unknown request kind: {kind}"),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        SrspRequest value,
        JsonSerializerOptions options
    )
    {
        writer.WriteStartObject();
        // The Kind value must match a string Read switches on, or the written JSON cannot be read
        // back.
        writer.WriteString("kind", value.Kind);
        switch (value)
        {
            case SrspRequestSetActive a:
                writer.WriteBoolean("active", a.Active);
                break;
            case SrspRequestSetMode m:
                // Every mode other than Tun is written as "proxy".
                writer.WriteString("mode", m.Mode == SrspTunnelMode.Tun ? "tun" : "proxy");
                break;
            case SrspRequestPing:
            case SrspRequestStatus:
            case SrspRequestConnectionDiagnostics:
            case SrspRequestFlightIncidents:
            case SrspRequestQuit:
                break;
            // Any subtype not listed above fails here.
            default:
                throw new JsonException($"unknown request type: {value.GetType().Name}");
        }
        writer.WriteEndObject();
    }

    private static SrspTunnelMode ParseMode(string mode) =>
        mode switch
        {
            "tun" => SrspTunnelMode.Tun,
            "proxy" => SrspTunnelMode.Proxy,
            _ => throw new JsonException($"unknown mode: {mode}"),
        };
}
