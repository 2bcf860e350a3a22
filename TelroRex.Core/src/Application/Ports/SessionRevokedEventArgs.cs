/*
 * Event data naming why a session was revoked; the reason is fixed at construction.
 */
namespace TelroRex.Core.Application.Ports;

public sealed class SessionRevokedEventArgs : EventArgs
{
    public SessionRevokedEventArgs(SessionRevokeReason reason) => Reason = reason;

    public SessionRevokeReason Reason { get; }
}
