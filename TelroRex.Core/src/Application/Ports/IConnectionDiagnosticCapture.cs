namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Owner-preserving per-connection diagnostic capture. A caller may reserve
/// state before creating the transport session, then attach that same session
/// reference only after the connect operation returns so the collector owns
/// its bounded disposal.
/// </summary>
public interface IConnectionDiagnosticCapture
{
    long Generation { get; }

    void BeginConnection(long expectedGeneration);

    /// <summary>
    /// Default is a no-op so that implementations without runtime binding need not override it.
    /// </summary>
    void BindRuntime(long? expectedGeneration)
    {
    }

    IConnectionPlatformAttempt? BeginPlatformAttempt(
        string attemptId,
        long expectedGeneration)
    {
        // Discards mark the parameters as deliberately unused by this default.
        _ = attemptId;
        _ = expectedGeneration;
        // Null makes ConnectionPlatformObservation skip span recording while every operation still
        // runs.
        return null;
    }

    Task<bool> CaptureAsync(
        CancellationToken cancellationToken = default);

    void Clear();
}
