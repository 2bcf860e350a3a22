using System;
using System.Text.Json;
using System.Text.Json.Serialization;

// SRSP v1 response converter.
//
// A response is a single JSON object carrying a `kind` tag; the
// variant-specific fields sit at the top level next to the tag.

namespace TelroRex.Core.Infrastructure.Srsp;

// Hand-rolled per-variant converter for the response side. Reads the
// `kind` tag and dispatches on it; on serialise, writes the tag and the
// variant's fields back as one object.
internal sealed class SrspResponseJsonConverter : JsonConverter<SrspResponse>
{
    // Read the variant by its `kind` tag. The status report is
    // deserialised from the whole object; bundle and report payloads are
    // kept as cloned JSON elements.
    public override SrspResponse Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // The reader is consumed as one whole object so the tag can be found wherever it sits
        // among the fields; the document is disposed on return, hence the clones below.
        using var doc = JsonDocument.ParseValue(ref reader);
        JsonElement root = doc.RootElement;
        // A missing `kind` property throws KeyNotFoundException from GetProperty, not
        // JsonException; a null tag value throws JsonException.
        string kind = root.GetProperty("kind").GetString()
            ?? throw new JsonException("missing 'kind'");
        switch (kind)
        {
            case "status":
                return new SrspResponseStatus(
                    DeserialiseStatus(root, options));
            case "connection_diagnostics":
                // Clone detaches the element from the pooled document, which is disposed when Read
                // returns; without it the stored payload would point at released memory.
                return new SrspResponseConnectionDiagnostics(
                    root.GetProperty("bundle").Clone());
            case "flight_incidents":
                return new SrspResponseFlightIncidents(
                    root.GetProperty("report").Clone());
            case "pong":
                return new SrspResponsePong();
            case "ok":
                return new SrspResponseOk();
            case "err":
                // A JSON null message becomes an empty string rather than failing.
                return new SrspResponseErr(
                    root.GetProperty("message").GetString() ?? string.Empty);
            // Unrecognised tags are rejected, not mapped to a fallback variant.
            default:
                throw new JsonException("unknown response kind: " + kind);
        }
    }

    // Mirror of Read: serialise each variant by its native shape, with
    // the outer {kind} tag written via WriteString("kind", ...).
    // The variant-specific payload field is written inline (not nested
    // under a `payload` key).
    public override void Write(
        Utf8JsonWriter writer,
        SrspResponse value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // The tag is always written first, before any variant fields.
        writer.WriteString("kind", value.Kind);
        switch (value)
        {
            case SrspResponsePong:
            case SrspResponseOk:
                break;
            case SrspResponseErr e:
                writer.WriteString("message", e.Message);
                break;
            case SrspResponseStatus s:
                WriteStatusInline(writer, s.Report, options);
                break;
            case SrspResponseConnectionDiagnostics d:
                writer.WritePropertyName("bundle");
                d.Bundle.WriteTo(writer);
                break;
            case SrspResponseFlightIncidents f:
                writer.WritePropertyName("report");
                f.Report.WriteTo(writer);
                break;
            default:
                throw new JsonException(
                    "unknown response type: " + value.GetType().Name);
        }
        writer.WriteEndObject();
    }

    // Deserialise the status report from the response object, using a
    // copy of the options with all converters removed.
    private static SrspStatusReport DeserialiseStatus(
        JsonElement root,
        JsonSerializerOptions options)
    {
        string raw = root.GetRawText();
        // Clearing the converters on a copy keeps this converter out of the nested call, which
        // would otherwise recurse if it also handles the report type; the caller's options stay
        // unchanged.
        var sub = new JsonSerializerOptions(options);
        sub.Converters.Clear();
        // The `kind` property is still in the raw text and is left for the serializer's
        // unmapped-member handling.
        return JsonSerializer.Deserialize<SrspStatusReport>(raw, sub)
            ?? throw new JsonException("status payload missing");
    }

    // Write the status report fields inline (mirror of DeserialiseStatus).
    private static void WriteStatusInline(
        Utf8JsonWriter writer,
        SrspStatusReport report,
        JsonSerializerOptions options)
    {
        var sub = new JsonSerializerOptions(options);
        sub.Converters.Clear();
        var elem = JsonSerializer.SerializeToElement(report, sub);
        // Each report field is copied to the top level beside `kind`; a report property named
        // `kind` would produce a duplicate key.
        foreach (JsonProperty prop in elem.EnumerateObject())
        {
            prop.WriteTo(writer);
        }
    }
}
