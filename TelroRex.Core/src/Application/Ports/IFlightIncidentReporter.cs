namespace TelroRex.Core.Application.Ports;

/// <summary>
/// The upload result tells the caller whether to drop a queued incident or keep it.
/// </summary>
public enum IncidentUploadResult
{
    /// <summary>Server registered a new incident row and returned an id.</summary>
    Accepted,

    /// <summary>Server idempotent duplicate (200) — treat as accepted id.</summary>
    Duplicate,

    /// <summary>Server validation or shape rejected the incident body.</summary>
    Rejected,

    /// <summary>Server throttled (HTTP 429 or legacy 503); leave queued.</summary>
    RateLimited,

    /// <summary>Network/server fault; leave queued for bounded retry.</summary>
    Transient,

    /// <summary>Authenticated incident endpoint requires a session; keep queued.</summary>
    NotAuthenticated
}

/// <summary>
/// Explicit authenticated upload of a queued flight-recorder incident JSON.
/// </summary>
public interface IFlightIncidentReporter
{
    /// <summary>
    /// uploadJson is the queued incident body. The result decides whether it stays queued.
    /// </summary>
    Task<IncidentUploadResult> ReportIncidentAsync(
        string uploadJson,
        CancellationToken cancellationToken = default);
}
