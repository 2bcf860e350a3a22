/*
 * Payload records for IPC calls: profile commands carry a profile or its id, and status and
 * diagnostics return their DTOs.
 */
namespace ValreDor.GameBoost.Shared.Profiles;

public sealed record AddOrUpdateProfileRequest
{
    public required GameBoostProfileDto Profile { get; init; }
}

public sealed record ProfileIdRequest
{
    public required Guid ProfileId { get; init; }
}

/// <summary>
/// This empty record still gives a concrete payload type to a request that carries no data.
/// </summary>
public sealed record GetStatusRequest;

public sealed record GetStatusResponse
{
    public required GameBoostStatusDto Status { get; init; }
}

public sealed record CollectDiagnosticsRequest;

public sealed record CollectDiagnosticsResponse
{
    public required GameBoostDiagnosticsDto Diagnostics { get; init; }
}
