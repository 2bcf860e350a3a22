/*
 * Keeps a bounded, in-memory record of connection attempts and exports it as one JSON envelope.
 * The record holds attempt objects copied from sanitized diagnostic bundles, plus locally timed
 * platform attempts made of staged spans. Every read and change runs under one lock and is gated
 * by a generation counter: Clear bumps it and stops collection, BeginConnection resumes collection
 * only for the current generation, and calls carrying an older generation are ignored or return
 * false or null. Entries expire 24 hours after first capture, and count and byte limits are kept
 * by eviction, with saturating counters recording what was dropped.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelroRex.Core.Application.Ports;

namespace TelroRex.Core.Infrastructure.Srsp;

public sealed class SrspConnectionDiagnosticHistory
{
    /// <summary>
    /// Age limit measured from an entry's first capture, not its last update, so an attempt
    /// refreshed repeatedly still expires 24 hours after it was first seen.
    /// </summary>
    public static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    /// <summary>
    /// Caps bundle attempts, platform attempts, and spans per platform attempt alike.
    /// </summary>
    public const int MaxAttempts = 64;
    private readonly TimeProvider _clock;
    private readonly object _sync;
    private readonly List<Entry> _entries;
    /// <summary>
    /// Incremented only by Clear; callers and handles carry the value they saw, and any mismatch
    /// turns their later calls into no-ops.
    /// </summary>
    private long _generation;
    private bool _collecting;
    /// <summary>
    /// Counts bundle attempts evicted here, while _latestSourceDropped mirrors the attempts_dropped
    /// field of the last bundle and _sourceTruncated stays true once any bundle reported a nonzero
    /// count, until Clear.
    /// </summary>
    private ulong _dropped;
    private ulong _captureFailures;
    private ulong _latestSourceDropped;
    private bool _sourceTruncated;
    /// <summary>
    /// Byte limit for the rendered platform_attempts array alone, enforced by TrimPlatform.
    /// </summary>
    private const int PlatformBudget = 128 * 1024;
    private readonly List<PlatformEntry> _platformEntries;
    private ulong _platformDropped;
    public SrspConnectionDiagnosticHistory(TimeProvider? timeProvider = null)
    { _clock = timeProvider ?? TimeProvider.System; _sync = new(); _entries = []; _platformEntries = []; }
    public long Generation { get { lock (_sync) return _generation; } }
    /// <summary>
    /// Only a caller holding the current generation can switch collection on; after a Clear, a call
    /// with the old value does nothing.
    /// </summary>
    public void BeginConnection(long expectedGeneration)
    { lock (_sync) if (expectedGeneration == _generation) _collecting = true; }
    public bool CanCapture(long generation)
    { lock (_sync) return _collecting && generation == _generation; }
    /// <summary>
    /// Resets every list and counter and bumps the generation, which disables all outstanding
    /// attempt and span handles.
    /// </summary>
    public void Clear()
    { lock (_sync) { _generation++; _collecting = false; _entries.Clear(); _platformEntries.Clear(); _platformDropped = 0; _dropped = _captureFailures = _latestSourceDropped = 0;
          _sourceTruncated = false; } }
    public bool Remember(JsonElement rawBundle, long generation)
    {
        // Sanitizing and parsing happen before the lock and the generation check, so a malformed
        // bundle throws even when it would otherwise be ignored.
        using var document = JsonDocument.Parse(SrspConnectionDiagnosticsExporter.Sanitize(rawBundle));
        lock (_sync)
        {
            if (!_collecting || generation != _generation) return false;
            long now = _clock.GetTimestamp();
            Expire(now);
            foreach (var raw in document.RootElement.GetProperty("attempts").EnumerateArray())
            {
                // The key joins both ids with the raw JSON text of daemon_launch, so the same
                // attempt under a different launch is kept as a separate entry.
                string key = raw.GetProperty("attempt_id").GetString() + ":" + raw.GetProperty("connect_attempt_id").GetString()
                    + ":" + raw.GetProperty("daemon_launch").GetRawText();
                string copy = raw.GetRawText();
                // Any result other than in_progress marks the copy as final.
                bool terminal = raw.GetProperty("result").GetString() != "in_progress";
                int index = _entries.FindIndex(entry => entry.Key == key);
                // An in-progress entry takes new payloads, while a terminal one is frozen and a
                // differing copy is discarded. An identical copy only refreshes Updated.
                // Replacements keep FirstCaptured, so the retention clock is not reset.
                if (index >= 0)
                {
                    Entry previous = _entries[index];
                    if (!previous.Terminal && previous.Payload != copy)
                        _entries[index] = new Entry(key, copy, previous.FirstCaptured, now, terminal);
                    else if (previous.Payload == copy) _entries[index] = previous with { Updated = now };
                }
                else
                {
                    // New entries are appended, so list order is order of first capture; at the
                    // 64-entry cap one is evicted before adding.
                    if (_entries.Count == MaxAttempts) DropOldest();
                    _entries.Add(new Entry(key, copy, now, now, terminal));
                }
            }
            // Overwritten by each bundle rather than summed.
            _latestSourceDropped = document.RootElement.GetProperty("attempts_dropped").GetUInt64();
            _sourceTruncated |= _latestSourceDropped != 0;
            // Renders with liveRefreshSucceeded true, which only changes boolean fields, and
            // evicts until the envelope fits the exporter's byte limit.
            while (Encoding.UTF8.GetByteCount(Render(now, true)) > SrspConnectionDiagnosticsExporter.MaxBundleBytes)
                DropOldest();
            return true;
        }
    }
    /// <summary>
    /// Saturates at ulong.MaxValue rather than wrapping; calls with a stale generation are not
    /// counted.
    /// </summary>
    public void RecordCaptureFailure(long generation)
    { lock (_sync) if (_collecting && generation == _generation && _captureFailures < ulong.MaxValue) _captureFailures++; }
    /// <summary>
    /// Throws when collection is off, the optional expected generation is stale, or nothing is
    /// retained and the live refresh failed; an envelope with no attempts is still returned when
    /// the refresh succeeded.
    /// </summary>
    public string Export(bool liveRefreshSucceeded, long? expectedGeneration = null)
    {
        lock (_sync)
        {
            long now = _clock.GetTimestamp();
            Expire(now);
            if (!_collecting || (expectedGeneration is { } generation && generation != _generation)
                || (_entries.Count == 0 && _platformEntries.Count == 0 && !liveRefreshSucceeded))
                throw new InvalidDataException("No retained connection diagnostics are available.");
            // Only bundle attempts are evicted here, until the UTF-8 text is at most 1 MiB;
            // platform attempts are bounded separately by TrimPlatform.
            while (Encoding.UTF8.GetByteCount(Render(now, liveRefreshSucceeded)) > 1024 * 1024)
                DropOldest();
            return Render(now, liveRefreshSucceeded);
        }
    }
    private void Expire(long now)
    { _entries.RemoveAll(entry => _clock.GetElapsedTime(entry.FirstCaptured, now) >= Retention);
        _platformEntries.RemoveAll(entry => _clock.GetElapsedTime(entry.FirstCaptured, now) >= Retention); }
    /// <summary>
    /// Evicts the earliest-inserted terminal attempt, falling back to the earliest entry when all
    /// are in progress; an empty list means nothing is left to evict, hence the exception.
    /// </summary>
    private void DropOldest()
    {
        if (_entries.Count == 0) throw new InvalidDataException("Diagnostic envelope exceeds its budget.");
        int terminal = _entries.FindIndex(entry => entry.Terminal);
        _entries.RemoveAt(terminal >= 0 ? terminal : 0);
        if (_dropped < ulong.MaxValue) _dropped++;
    }
    private string Render(long now, bool liveRefreshSucceeded)
    {
        var attempts = new JsonArray();
        // Each payload is reparsed so it nests as JSON rather than as an escaped string.
        foreach (var entry in _entries) attempts.Add(JsonNode.Parse(entry.Payload));
        return new JsonObject
        {
            ["schema"] = 1,
            ["redacted"] = true,
            ["attempts_dropped"] = _dropped,
            ["attempts"] = attempts,
            ["platform_attempts"] = RenderPlatform(),
            ["platform_attempts_dropped"] = _platformDropped,
            ["collection"] = new JsonObject
            {
                ["source"] = "desktop_memory",
                ["retained_only"] = !liveRefreshSucceeded,
                ["live_refresh_succeeded"] = liveRefreshSucceeded,
                ["newest_snapshot_age_ms"] = _entries.Count == 0 ? null : (ulong)Math.Max(0,
                    _entries.Min(entry => _clock.GetElapsedTime(entry.Updated, now).TotalMilliseconds)),
                ["captures_failed"] = _captureFailures,
                ["source_truncation_observed"] = _sourceTruncated,
                ["latest_source_attempts_dropped"] = _latestSourceDropped
            }
        }.ToJsonString();
    }
    public IConnectionPlatformAttempt? BeginPlatformAttempt(string parent, long generation)
    {
        lock (_sync)
        {
            // The generation check runs before argument validation, so an invalid parent is not
            // reported once collection has stopped.
            if (!_collecting || generation != _generation) return null;
            ArgumentNullException.ThrowIfNull(parent);
            // Parent must be exactly 32 lowercase hexadecimal characters; uppercase letters are
            // rejected.
            if (parent.Length != 32 || !parent.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                throw new ArgumentException("Invalid diagnostic parent.", nameof(parent));
            long now = _clock.GetTimestamp();
            Expire(now);
            // A parent already tracked yields no handle, so each parent maps to at most one
            // platform attempt.
            if (_platformEntries.Any(entry => entry.Parent == parent)) return null;
            var entry = new PlatformEntry(parent, now);
            _platformEntries.Add(entry);
            TrimPlatform();
            return new PlatformAttempt(this, entry, generation);
        }
    }
    private PlatformSpanHandle? BeginPlatformSpan(PlatformEntry entry, long generation,
        ConnectionPlatformStage stage, int? launch)
    {
        lock (_sync)
        {
            Expire(_clock.GetTimestamp());
            // Contains compares by reference, so a handle whose entry was expired, trimmed or
            // cleared becomes inert.
            if (!_collecting || generation != _generation || !_platformEntries.Contains(entry)) return null;
            if (!Enum.IsDefined(stage) || (launch is <= 0))
                throw new ArgumentException("Invalid diagnostic span.");
            // Spans beyond 64 per attempt are counted in the entry's Dropped and get no handle.
            if (entry.Spans.Count >= MaxAttempts)
            {
                if (entry.Dropped < ulong.MaxValue) entry.Dropped++;
                return null;
            }
            // The new span's Outcome is the enum's default value, and Duration stays null until
            // completion, rendering elapsed_ms as null.
            var span = new PlatformSpan(stage, launch, _clock.GetTimestamp());
            entry.Spans.Add(span);
            TrimPlatform();
            return new PlatformSpanHandle(this, entry, span, generation);
        }
    }
    private void CompletePlatformSpan(PlatformEntry entry, PlatformSpan span, long generation,
        ConnectionPlatformOutcome outcome)
    {
        lock (_sync)
        {
            long now = _clock.GetTimestamp();
            Expire(now);
            // Stale, removed or already completed spans are ignored without error, so only the
            // first accepted Complete takes effect; the outcome is validated only after these
            // checks.
            if (!_collecting || generation != _generation || !_platformEntries.Contains(entry)
                || span.Outcome != ConnectionPlatformOutcome.Started)
                return;
            if (!Enum.IsDefined(outcome) || outcome == ConnectionPlatformOutcome.Started)
                throw new ArgumentException("Invalid diagnostic outcome.", nameof(outcome));
            span.Duration = Milliseconds(span.Start, now);
            span.Outcome = outcome;
            TrimPlatform();
        }
    }
    private ulong Milliseconds(long from, long to)
        => (ulong)Math.Max(0, _clock.GetElapsedTime(from, to).TotalMilliseconds);
    private JsonArray RenderPlatform()
    {
        var attempts = new JsonArray();
        foreach (var entry in _platformEntries)
        {
            var spans = new JsonArray();
            foreach (var span in entry.Spans) spans.Add(new JsonObject
            {
                ["span_id"] = spans.Count + 1,
                ["stage"] = StageWire(span.Stage),
                ["daemon_launch"] = span.Launch,
                ["started_ms"] = Milliseconds(entry.FirstCaptured, span.Start),
                ["elapsed_ms"] = span.Duration,
                ["outcome"] = OutcomeWire(span.Outcome)
            });
            attempts.Add(new JsonObject
            {
                ["connect_attempt_id"] = entry.Parent,
                ["scope"] = "platform_connect",
                ["platform"] = "windows",
                ["spans_dropped"] = entry.Dropped,
                ["spans"] = spans
            });
        }
        return attempts;
    }
    private void TrimPlatform()
    { int platformBytes = Encoding.UTF8.GetByteCount(RenderPlatform().ToJsonString());
        // While the list holds more than 64 attempts or renders above 128 KiB, removes the
        // earliest attempt with at least one span and all spans finished, else the earliest
        // attempt.
        while (_platformEntries.Count > MaxAttempts || platformBytes > PlatformBudget)
        {
            int platform = _platformEntries.FindIndex(entry => entry.Spans.Count > 0
                && entry.Spans.All(span => span.Outcome != ConnectionPlatformOutcome.Started));
            _platformEntries.RemoveAt(platform >= 0 ? platform : 0);
            if (_platformDropped < ulong.MaxValue) _platformDropped++;
            platformBytes = Encoding.UTF8.GetByteCount(RenderPlatform().ToJsonString());
        }
        // Each payload counts its bytes plus one for a separating comma; bundle attempts are
        // evicted until they and the platform array fit within 512 bytes under 1 MiB.
        int envelopeBytes = _entries.Sum(entry => Encoding.UTF8.GetByteCount(entry.Payload) + 1);
        while (envelopeBytes + platformBytes > 1024 * 1024 - 512)
        { DropOldest(); envelopeBytes = _entries.Sum(entry => Encoding.UTF8.GetByteCount(entry.Payload) + 1); }
    }
    /// <summary>
    /// Unknown values throw; BeginPlatformSpan rejects undefined stages before a span is stored.
    /// </summary>
    private static string StageWire(ConnectionPlatformStage stage) => stage switch
    {
        ConnectionPlatformStage.ProcessLaunch => "process_launch",
        ConnectionPlatformStage.ControlReady => "control_ready",
        ConnectionPlatformStage.StartupProbe => "startup_probe",
        ConnectionPlatformStage.CredentialsFetch => "credentials_fetch",
        ConnectionPlatformStage.OperationQueue => "operation_queue",
        ConnectionPlatformStage.TunRouteSettle => "tun_route_settle",
        ConnectionPlatformStage.SplitDnsReady => "split_dns_ready",
        ConnectionPlatformStage.MixedInboundReady => "mixed_inbound_ready",
        ConnectionPlatformStage.SubscriptionCheck => "subscription_check",
        ConnectionPlatformStage.ServerLookup => "server_lookup",
        ConnectionPlatformStage.CredentialWarmup => "credential_warmup",
        _ => throw new ArgumentOutOfRangeException(nameof(stage))
    };
    private static string OutcomeWire(ConnectionPlatformOutcome outcome) => outcome switch
    {
        ConnectionPlatformOutcome.Started => "started",
        ConnectionPlatformOutcome.Succeeded => "succeeded",
        ConnectionPlatformOutcome.Failed => "failed",
        ConnectionPlatformOutcome.TimedOut => "timed_out",
        ConnectionPlatformOutcome.Cancelled => "cancelled",
        ConnectionPlatformOutcome.NotApplicable => "not_applicable",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome))
    };

    /// <summary>
    /// Key identifies an attempt across bundles, Payload is its raw JSON text, FirstCaptured drives
    /// expiry, Updated drives snapshot age, and Terminal freezes the payload.
    /// </summary>
    private sealed record Entry(string Key, string Payload, long FirstCaptured, long Updated, bool Terminal);
    /// <summary>
    /// Mutable and compared by reference; handles keep this instance, and its Spans and Dropped
    /// change only under the history's lock.
    /// </summary>
    private sealed class PlatformEntry(string parent, long firstCaptured)
    {
        public string Parent { get; } = parent;
        public long FirstCaptured { get; } = firstCaptured;
        public List<PlatformSpan> Spans { get; } = [];
        public ulong Dropped { get; set; }
    }
    private sealed class PlatformSpan(ConnectionPlatformStage stage, int? launch, long start)
    {
        public ConnectionPlatformStage Stage { get; } = stage;
        public int? Launch { get; } = launch;
        public long Start { get; } = start;
        public ulong? Duration { get; set; }
        public ConnectionPlatformOutcome Outcome { get; set; }
    }
    /// <summary>
    /// Binds the generation at creation, so after Clear BeginSpan returns null.
    /// </summary>
    private sealed class PlatformAttempt(
        SrspConnectionDiagnosticHistory history,
        PlatformEntry entry,
        long generation) : IConnectionPlatformAttempt
    {
        public IConnectionPlatformSpan? BeginSpan(
            ConnectionPlatformStage stage,
            int? daemonLaunch) => history.BeginPlatformSpan(entry, generation, stage, daemonLaunch);
    }
    private sealed class PlatformSpanHandle(
        SrspConnectionDiagnosticHistory history,
        PlatformEntry entry,
        PlatformSpan span,
        long generation) : IConnectionPlatformSpan
    {
        /// <summary>
        /// Forwards to the history, where a stale or repeated call does nothing.
        /// </summary>
        public void Complete(ConnectionPlatformOutcome outcome)
            => history.CompletePlatformSpan(entry, span, generation, outcome);
    }
}
