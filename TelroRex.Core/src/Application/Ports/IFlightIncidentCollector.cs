namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Flight-recorder incident collection for the lifecycle backbone.
/// </summary>
public interface IFlightIncidentCollector
{
    /// <summary>
    /// Capture the current flight-recorder state and collect an incident.
    /// </summary>
    /// <param name="serverId">
    /// Server identifier for the incident record. May be empty when the caller
    /// does not yet know which relay is active.
    /// </param>
    void Collect(string serverId);

    /// <summary>
    /// Manual incident collection within the given time budget.
    /// </summary>
    Task CollectNowAsync(
        string serverId,
        TimeSpan budget,
        CancellationToken cancellationToken = default);
}
