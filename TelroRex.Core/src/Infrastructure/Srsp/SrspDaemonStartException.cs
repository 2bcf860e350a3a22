namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// The srsp_client daemon could not be started. Telemetry matches this type by name.
/// </summary>
public sealed class SrspDaemonStartException : Exception
{
    public SrspDaemonStartException(string reason, string message, Exception? inner = null)
        : base(message, inner)
    {
        Reason = reason;
    }

    /// <summary>
    /// Short machine-readable cause, e.g. "port_collision".
    /// </summary>
    public string Reason { get; }
}
