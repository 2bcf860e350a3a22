/*
 * Event data for a change in session transport health; when no reason is given, it records
 * SessionTransportHealthReason.Unknown.
 */
namespace TelroRex.Core.Application.Ports;

public sealed class SessionTransportHealthChangedEventArgs : EventArgs
{
    public SessionTransportHealthChangedEventArgs(
        SessionTransportHealth health,
        SessionTransportHealthReason reason = SessionTransportHealthReason.Unknown)
    {
        Health = health;
        Reason = reason;
    }

    public SessionTransportHealth Health { get; }
    public SessionTransportHealthReason Reason { get; }
}
