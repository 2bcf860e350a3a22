/*
 * Reduces a diagnostics export to the entries for one connect attempt and fits them into a JSON
 * attachment of at most 16 KiB. Prepare checks the raw size and the attempt id, then sanitizes and
 * re-parses the export. It keeps the matching attempts, takes the matching platform entry from
 * AutomaticConnectionDiagnosticPlatform.Select, and trims until the serialized result fits.
 * Attempts, platform entries, spans and events that are left out are counted in the *_dropped
 * fields with saturating addition. The generationIsCurrent callback is checked before trimming and
 * again just before returning, so a superseded attempt yields Unavailable; malformed input yields
 * Invalid.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelroRex.Core.Application.Ports;

namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>Builds the optional diagnostics payload for a single connect attempt.</summary>
public static class AutomaticConnectionDiagnosticPayload
{
    /// <summary>
    /// Budget for the final serialized JSON, measured in UTF-8 bytes (16,384), not in characters.
    /// </summary>
    public const int MaxBytes = 16 * 1024;
    /// <summary>
    /// Cap on how many matching attempts are kept; older matches beyond it are counted in
    /// attempts_dropped.
    /// </summary>
    public const int MaxAttempts = 8;
    public static ConnectionDiagnosticsAttachment Prepare(string export, string connectAttemptId, Func<bool> generationIsCurrent)
    {
        ArgumentNullException.ThrowIfNull(export);
        ArgumentNullException.ThrowIfNull(generationIsCurrent);
        // Rejects raw exports over 1 MiB (1,048,576 UTF-8 bytes) before any parsing, so an
        // oversized export never reaches the JSON parser.
        if (Encoding.UTF8.GetByteCount(export) > 1024 * 1024)
            return ConnectionDiagnosticsAttachment.Missing(ConnectionDiagnosticsCollectionStatus.TooLarge);
        // The id must be exactly 32 lowercase hex characters; null, uppercase or any other length
        // returns Invalid. The same check is repeated for platform identities in Select.
        if (connectAttemptId is not { Length: 32 } || !connectAttemptId.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            return ConnectionDiagnosticsAttachment.Missing(ConnectionDiagnosticsCollectionStatus.Invalid);
        try
        {
            using var document = JsonDocument.Parse(export);
            // The sanitized form is what gets trimmed and returned, while the platform entries are
            // read from the unsanitized document. The null-forgiving AsObject makes a non-object
            // result throw InvalidOperationException, which maps to Invalid.
            var value = JsonNode.Parse(SrspConnectionDiagnosticsExporter.Sanitize(document.RootElement))!.AsObject();
            var source = value["attempts"]!.AsArray();
            // Attempts without a connect_attempt_id, or with a null entry, compare as null and are
            // skipped rather than rejected.
            bool OwnsCurrentGeneration(JsonNode? attempt) =>
                attempt?["connect_attempt_id"]?.GetValue<string>() == connectAttemptId;
            // DeepClone gives each kept node no parent, so it can be put into the new JsonArray;
            // System.Text.Json refuses to add a node that already belongs to another container.
            var selectedNodes = source.Where(OwnsCurrentGeneration).Select(attempt => attempt!.DeepClone()).ToArray();
            var selectedPlatform = AutomaticConnectionDiagnosticPlatform.Select(document.RootElement, connectAttemptId);
            // Because && binds tighter than ||, this reads as (no attempts and no platform items)
            // or generation no longer current. Either case gives Unavailable.
            if (selectedNodes.Length == 0 && selectedPlatform.items.Count == 0 || !generationIsCurrent())
                return ConnectionDiagnosticsAttachment.Missing(ConnectionDiagnosticsCollectionStatus.Unavailable);
            foreach (var attempt in selectedNodes)
            {
                ulong previous = 0;
                // Event times are checked only for the kept attempts. A failure throws
                // InvalidDataException, which the catch below turns into Invalid.
                foreach (var diagnosticEvent in attempt["events"]!.AsArray())
                {
                    var elapsed = diagnosticEvent!["elapsed_ms"]!.GetValue<ulong>();
                    // elapsed_ms must stay within 24 hours (86,400,000 ms) and must never go down
                    // within one attempt. For example, 0, 40, 40, 120 passes, while 0, 50, 30
                    // fails at 30.
                    if (elapsed > 86_400_000 || elapsed < previous)
                        throw new InvalidDataException("Invalid diagnostic event time.");
                    previous = elapsed;
                }
            }
            // TakeLast keeps the final eight matches. For example, 12 source attempts with 10
            // matching leave 8, and 12 - 8 = 4 are added to the producer's attempts_dropped on the
            // next lines.
            var attempts = new JsonArray(selectedNodes.TakeLast(MaxAttempts).ToArray());
            var attemptsDropped = value["attempts_dropped"]!.GetValue<ulong>();
            // source.Count includes the non-matching attempts, so they are counted as dropped too.
            // For example, 5 source attempts with 3 matching add 2.
            attemptsDropped = Add(attemptsDropped, source.Count - attempts.Count);
            value["attempts"] = attempts;
            value["attempts_dropped"] = attemptsDropped;
            if (selectedPlatform.items.Count > 0)
            {
                // The platform keys are written only when a matching entry exists. The same
                // JsonArray object is kept by selectedPlatform, so the span trimming below changes
                // what gets serialized.
                value["platform_attempts"] = selectedPlatform.items;
                value["platform_attempts_dropped"] = selectedPlatform.dropped;
            }
            // Each pass re-serializes the whole object and removes one item. Whole attempts go
            // first, from index 0, while more than one remains. Next come platform spans from the
            // first entry that still has any. Last come events from the remaining attempt's start.
            // When nothing is left to remove, the result is TooLarge.
            while (Encoding.UTF8.GetByteCount(value.ToJsonString()) > MaxBytes)
            {
                if (attempts.Count > 1)
                {
                    attempts.RemoveAt(0);
                    // The local counter and the JSON field are updated together, so later passes
                    // keep adding to the current total.
                    value["attempts_dropped"] = attemptsDropped = Add(attemptsDropped, 1);
                }
                else if (selectedPlatform.items.FirstOrDefault(item => item!["spans"]!.AsArray().Count > 0) is { } platform)
                {
                    platform["spans"]!.AsArray().RemoveAt(0);
                    // Each removed span raises that entry's spans_dropped by one, saturating at
                    // ulong.MaxValue.
                    platform["spans_dropped"] = Add(platform["spans_dropped"]!.GetValue<ulong>(), 1);
                }
                else if (attempts.Count > 0 &&
                    attempts[0]!["events"]!.AsArray() is { Count: > 0 } events)
                {
                    // Only reached once a single attempt is left and no platform spans remain, so
                    // events of the last attempt are the final thing to give up.
                    events.RemoveAt(0);
                    attempts[0]!["events_dropped"] = Add(attempts[0]!["events_dropped"]!.GetValue<ulong>(), 1);
                }
                else return ConnectionDiagnosticsAttachment.Missing(ConnectionDiagnosticsCollectionStatus.TooLarge);
            }
            using JsonDocument selected = JsonDocument.Parse(value.ToJsonString());
            // The generation is checked again after the trimming work, so an attempt superseded
            // meanwhile still yields Unavailable rather than a stale attachment.
            if (!generationIsCurrent()) return ConnectionDiagnosticsAttachment.Missing(ConnectionDiagnosticsCollectionStatus.Unavailable);
            return new ConnectionDiagnosticsAttachment(
                selected.RootElement, ConnectionDiagnosticsCollectionStatus.Collected,
                connectAttemptId, generationIsCurrent);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or InvalidOperationException or KeyNotFoundException
            or FormatException or OverflowException)
        {
            // Malformed JSON, missing required properties, wrong value kinds, numbers out of range
            // and failed checks all become Invalid rather than propagating.
            return ConnectionDiagnosticsAttachment.Missing(ConnectionDiagnosticsCollectionStatus.Invalid);
        }
    }
    /// <summary>
    /// Saturating addition, for example Add(5, 2) = 7 and Add(ulong.MaxValue - 1, 3) =
    /// ulong.MaxValue, so drop counters stick at the maximum instead of wrapping.
    /// </summary>
    private static ulong Add(ulong value, int count) =>
        value <= ulong.MaxValue - (ulong)count ? value + (ulong)count : ulong.MaxValue;
}

/// <summary>
/// Checks every platform_attempts entry and rebuilds the one for the given attempt id. Any bad
/// entry, even one for another attempt, throws and so makes the whole payload Invalid.
/// </summary>
internal static class AutomaticConnectionDiagnosticPlatform
{
    internal static (JsonArray items, ulong dropped) Select(JsonElement bundle, string parent)
    {
        var items = new JsonArray();
        // A bundle with no platform_attempts yields no items and no drops.
        if (!bundle.TryGetProperty("platform_attempts", out var platform))
            return (items, 0);
        if (platform.GetArrayLength() > SrspConnectionDiagnosticHistory.MaxAttempts)
            throw new InvalidDataException("Platform source exceeds capacity.");
        // Starts from the producer's own drop count, so entries dropped here are added to it
        // rather than replacing it.
        ulong dropped = bundle.TryGetProperty("platform_attempts_dropped", out var producerDropped)
            ? producerDropped.GetUInt64() : 0;
        // Identities must be unique across the array, so at most one entry can match parent and
        // items never holds more than one object.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in platform.EnumerateArray())
        {
            var identity = source.GetProperty("connect_attempt_id").GetString();
            if (identity is not { Length: 32 } || !identity.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') || !identities.Add(identity))
                throw new InvalidDataException("Invalid platform correlation.");
            // Exact, case-sensitive values are required for platform and scope; the rebuilt object
            // writes the same constants back.
            if (source.GetProperty("platform").GetString() != "windows" || source.GetProperty("scope").GetString() != "platform_connect")
                throw new InvalidDataException("Invalid platform metadata.");
            var readSpans = source.GetProperty("spans");
            // The span list has the same cap as the entry list,
            // SrspConnectionDiagnosticHistory.MaxAttempts.
            if (readSpans.GetArrayLength() > SrspConnectionDiagnosticHistory.MaxAttempts)
                throw new InvalidDataException("Platform spans exceed capacity.");
            var spans = new JsonArray();
            var spanIdentities = new HashSet<uint>();
            ulong previous = 0;
            foreach (var span in readSpans.EnumerateArray())
            {
                // Span ids must be nonzero and unique within one entry; GetUInt32 throws on
                // negatives or on values above uint range.
                var spanId = span.GetProperty("span_id").GetUInt32();
                if (spanId == 0 || !spanIdentities.Add(spanId))
                    throw new InvalidDataException("Invalid platform span identity.");
                var launch = span.GetProperty("daemon_launch");
                // daemon_launch may be null, but when present it must be a nonzero uint.
                uint? readLaunch = launch.ValueKind == JsonValueKind.Null ? null : launch.GetUInt32();
                if (readLaunch == 0)
                    throw new InvalidDataException("Invalid platform launch.");
                var duration = span.GetProperty("elapsed_ms");
                // started_ms must not go down across an entry's spans; equal starts are accepted.
                var started = span.GetProperty("started_ms").GetUInt64();
                var outcome = Allowed(span.GetProperty("outcome"), "started", "succeeded", "failed", "timed_out", "cancelled", "not_applicable");
                // A span still marked started must have null elapsed_ms, and every finished
                // outcome must carry a value. For example, outcome failed with elapsed_ms null
                // throws.
                bool open = outcome == "started";
                if (started < previous || (open && duration.ValueKind != JsonValueKind.Null)
                    || (!open && duration.ValueKind == JsonValueKind.Null))
                    throw new InvalidDataException("Invalid platform timing.");
                previous = started;
                // Only the listed fields are copied, so any other property in the source span is
                // left out of the rebuilt object.
                spans.Add(new JsonObject
                {
                    ["span_id"] = spanId,
                    ["stage"] = Allowed(span.GetProperty("stage"),
                        "process_launch", "control_ready", "startup_probe", "credentials_fetch",
                        "operation_queue", "tun_route_settle", "split_dns_ready", "mixed_inbound_ready",
                        "subscription_check", "server_lookup", "credential_warmup"),
                    ["daemon_launch"] = readLaunch,
                    ["started_ms"] = started,
                    ["elapsed_ms"] = duration.ValueKind == JsonValueKind.Null ? null : duration.GetUInt64(),
                    ["outcome"] = outcome,
                });
            }
            // spans_dropped is read before the match test, so a missing or bad value fails even
            // for entries that are then dropped.
            var spansDropped = source.GetProperty("spans_dropped").GetUInt64();
            // Entries for other attempts, and matching ones with no spans, count as one drop each,
            // saturating at ulong.MaxValue.
            if (identity != parent || spans.Count == 0)
                dropped = dropped < ulong.MaxValue ? dropped + 1 : ulong.MaxValue;
            else
                items.Add(new JsonObject
                {
                    ["connect_attempt_id"] = identity,
                    ["scope"] = "platform_connect",
                    ["platform"] = "windows",
                    ["spans_dropped"] = spansDropped,
                    ["spans"] = spans,
                });
        }
        return (items, dropped);
    }
    /// <summary>
    /// Returns the string only when it is one of the allowed values, compared ordinally. A JSON
    /// null gives a null string, which fails the check, and a non-string kind makes GetString throw
    /// InvalidOperationException.
    /// </summary>
    private static string Allowed(JsonElement value, params string[] allowed)
    {
        if (!allowed.Contains(value.GetString(), StringComparer.Ordinal)) throw new InvalidDataException("Invalid platform enum.");
        return value.GetString()!;
    }
}
