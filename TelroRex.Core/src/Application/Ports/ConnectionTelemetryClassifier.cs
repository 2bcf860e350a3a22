/*
 * Maps a failed connection attempt to two short telemetry labels: a coarse stage from StageFor and
 * a finer error class from ErrorClassFor. Both walk the exception and its InnerException chain.
 * They first try to match exception types, and only if nothing matches do they search the combined
 * messages built by FlattenMessages for keywords. The class holds no state, so the two methods can
 * be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Classifies a profile/connect failure into a coarse stage. Used for connection telemetry.
/// </summary>
public static class ConnectionTelemetryClassifier
{
    /// <summary>
    /// Fixed stage labels returned as plain lowercase strings, so telemetry consumers compare these
    /// exact texts.
    /// </summary>
    public const string StageCredentials = "credentials";
    public const string StageRuntimeStart = "runtime_start";
    public const string StageCarrier = "carrier";
    public const string StageOther = "other";

    /// <summary>
    /// Detects a runtime start failure anywhere in the exception chain by matching the
    /// exception type's name; otherwise falls back to message-text heuristics.
    /// </summary>
    public static string StageFor(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // Matches on the simple type name only, so any class with this name counts whatever
            // its namespace, and a match at any depth wins over the message checks below.
            if (current.GetType().Name == "SrspDaemonStartException")
                return StageRuntimeStart;
        }

        var text = FlattenMessages(exception);
        // All these keywords lead to the same stage, so their order does not matter; for example
        // the message "TLS handshake timed out" yields carrier.
        if (text.Contains("through the tunnel", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("connectivity", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("validation", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("handshake", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            return StageCarrier;
        }

        return StageOther;
    }

    /// <summary>
    /// Typed exception-chain matching first, message-text heuristics last.
    /// </summary>
    public static string ErrorClassFor(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // The first exception in the chain that matches a case decides the result; an outer
            // exception matching no case lets the loop move on to its inner one.
            switch (current)
            {
                case TimeoutException:
                // Only TaskCanceledException is matched, not its base OperationCanceledException,
                // so a plain cancellation falls through to the later checks.
                case TaskCanceledException:
                    return "timeout";

                // A socket exception always ends the search, even when its code maps to unknown,
                // so inner exceptions and message text are then not consulted.
                case System.Net.Sockets.SocketException socket:
                    return socket.SocketErrorCode switch
                    {
                        System.Net.Sockets.SocketError.ConnectionRefused => "refused",
                        System.Net.Sockets.SocketError.ConnectionReset => "reset",
                        System.Net.Sockets.SocketError.TimedOut => "timeout",
                        System.Net.Sockets.SocketError.HostNotFound or
                            System.Net.Sockets.SocketError.TryAgain or
                            System.Net.Sockets.SocketError.NoData => "dns",
                        _ => "unknown"
                    };

                case System.Security.Authentication.AuthenticationException:
                    return "tls";

                // The when clause skips requests with no status code, which continue to the inner
                // exception; with a status, 404 gives unknown and 503 gives server_error.
                case System.Net.Http.HttpRequestException http
                    when http.StatusCode is { } status:

                    return (int)status switch
                    {
                        401 or 403 => "auth",
                        >= 500 => "server_error",
                        _ => "unknown"
                    };
            }
        }

        // Fallback: message-text heuristics only, last.
        var text = FlattenMessages(exception);
        // Checks run in this order and the first hit wins, so "connection refused after timeout"
        // gives timeout rather than refused.
        if (text.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            return "timeout";
        }

        if (text.Contains("refused", StringComparison.OrdinalIgnoreCase))
            return "refused";
        if (text.Contains("reset", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("forcibly closed", StringComparison.OrdinalIgnoreCase))
        {
            return "reset";
        }

        if (text.Contains("resolve", StringComparison.OrdinalIgnoreCase))
            return "dns";
        // A message such as "TLS handshake failed" reaches this check only if no earlier keyword
        // matched.
        if (text.Contains("tls", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("handshake", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("reality", StringComparison.OrdinalIgnoreCase))
        {
            return "tls";
        }

        return "unknown";
    }

    private static string FlattenMessages(Exception exception)
    {
        var parts = new List<string>();
        // Collects at most six messages from the chain, outermost first, and joins them with
        // single spaces; an outer "Connect failed" over an inner "timed out" becomes "Connect
        // failed timed out". A null message adds an empty entry.
        for (var current = exception; current is not null && parts.Count < 6; current = current.InnerException)
            parts.Add(current.Message ?? string.Empty);
        return string.Join(' ', parts);
    }
}
