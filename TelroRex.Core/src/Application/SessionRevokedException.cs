/*
 * An exception carrying a SessionRevokeReason, and optionally the exception that caused it; both
 * constructors put the reason into the message.
 */
using TelroRex.Core.Application.Ports;

namespace TelroRex.Core.Application;

public sealed class SessionRevokedException : Exception
{
    public SessionRevokedException(SessionRevokeReason reason)
        : base($"Session revoked: {reason}")
    {
        Reason = reason;
    }

    public SessionRevokedException(SessionRevokeReason reason, Exception innerException)
        : base($"Session revoked: {reason}", innerException)
    {
        Reason = reason;
    }

    /// <summary>
    /// Callers can branch on this value without parsing the message text.
    /// </summary>
    public SessionRevokeReason Reason { get; }
}
