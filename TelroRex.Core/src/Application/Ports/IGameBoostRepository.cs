using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Infrastructure.Api;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Backend Game Boost measurements and AI routing.
/// </summary>
public interface IGameBoostRepository
{
    /// <summary>
    /// Uploads latency samples measured on this machine.
    /// </summary>
    Task IngestBoostMeasurementsAsync(IReadOnlyList<BoostMeasurementItemDto> measurements, CancellationToken cancellationToken = default);

    /// <summary>
    /// Measures the servers' latency; a null targetDomains measures the default targets.
    /// </summary>
    Task<BoostMeasureResponse> MeasureBoostAsync(string? targetDomains, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks for the recommended route for the given comma-separated apps.
    /// </summary>
    Task<BoostAiRouteResponse> GetBoostAiRouteAsync(string? targetApps, bool preferLowestPing, CancellationToken cancellationToken = default);
}
