using System.Net;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Infrastructure.Api;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Domain.Repositories;
using TelroRex.Core.Infrastructure.Boost;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for measuring boost latency.
/// </summary>
public sealed class MeasureBoostUseCase {
    private readonly IGameBoostRepository _gameBoostRepository;
    private readonly IVpnServerRepository _serverRepository;
    private readonly ILocalProbeEngine _probeEngine;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<MeasureBoostUseCase> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="MeasureBoostUseCase"/> class.
    /// </summary>
    /// <param name="gameBoostRepository">Game Boost repository (not null).</param>
    /// <param name="serverRepository">Server repository (not null).</param>
    /// <param name="probeEngine">Local probe engine (not null).</param>
    /// <param name="subscriptionService">Subscription service (not null).</param>
    /// <param name="logger">Logger (not null).</param>
    /// <exception cref="ArgumentNullException">Thrown when any parameter is null.</exception>
    public MeasureBoostUseCase(
        IGameBoostRepository gameBoostRepository,
        IVpnServerRepository serverRepository,
        ILocalProbeEngine probeEngine,
        ISubscriptionService subscriptionService,
        ILogger<MeasureBoostUseCase> logger) {
        _gameBoostRepository = gameBoostRepository ?? throw new ArgumentNullException(nameof(gameBoostRepository));
        _serverRepository = serverRepository ?? throw new ArgumentNullException(nameof(serverRepository));
        _probeEngine = probeEngine ?? throw new ArgumentNullException(nameof(probeEngine));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Measures boost latency for specified target domains (or default domains).
    /// </summary>
    /// <param name="targetDomains">Comma-separated domains to measure (optional).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Boost measurement result.</returns>
    public async Task<BoostMeasureResult> ExecuteAsync(
        string? targetDomains = null,
        CancellationToken cancellationToken = default) {
        try {
            // Check subscription access first
            var hasAccess = await _subscriptionService
                .HasFeatureAccessAsync(FeatureType.GameBoost, cancellationToken)
                .ConfigureAwait(false);

            // A denial returns a failure result without any probing or network calls, so
            // unsubscribed users never trigger measurement work.
            if (!hasAccess) {
                var errorMessage = _subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.GameBoost);
                _logger.LogWarning("Game Boost access denied - subscription check failed");
                return BoostMeasureResult.Failure(errorMessage);
            }

            _logger.LogInformation("Measuring boost latency for domains: {Domains}", targetDomains ?? "default");

            IReadOnlyList<VpnServerEntity> servers = await _serverRepository
                .GetAllServersAsync(cancellationToken)
                .ConfigureAwait(false);

            // With no known servers the local probe and ingest are skipped, but the remote
            // measurement below still runs.
            if (servers.Count > 0) {
                IReadOnlyList<BoostMeasurementItemDto> localMeasurements = await _probeEngine
                    .ProbeAsync(servers, cancellationToken)
                    .ConfigureAwait(false);

                // Empty probe results are not ingested, to avoid a call that carries nothing.
                if (localMeasurements.Count > 0) {
                    // Ingest is best effort. A failure is logged at debug level only and never
                    // stops the measurement that follows.
                    try {
                        await _gameBoostRepository
                            .IngestBoostMeasurementsAsync(localMeasurements, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ingestEx) {
                        _logger.LogDebug(ingestEx, "Boost ingest failed; continuing with measure");
                    }
                }
            }

            // Runs after ingest so any uploaded local measurements are already submitted before
            // measurement is requested. A null targetDomains is passed through, and the log shows
            // it as "default".
            var response = await _gameBoostRepository
                .MeasureBoostAsync(targetDomains, cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation("Boost measurement completed. Results: {Count}", response.Results.Count);

            return BoostMeasureResult.Success(response);
        }
        catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.PaymentRequired) {
            _logger.LogWarning("Boost measurement denied by API - subscription required");
            return BoostMeasureResult.Failure(_subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.GameBoost));
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Failed to measure boost latency");
            // Every other exception becomes a failure result with its message, so this method does
            // not rethrow ordinary errors.
            return BoostMeasureResult.Failure($"Failed to measure latency: {ex.Message}");
        }
    }
}

/// <summary>
/// Result of boost measure operation.
/// </summary>
public sealed record BoostMeasureResult {
    /// <summary>
    /// Gets or initializes whether the operation succeeded.
    /// </summary>
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Gets or initializes the error message if failed (optional).
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Gets or initializes the measurement response (null if failed).
    /// </summary>
    public BoostMeasureResponse? Response { get; init; }

    /// <summary>
    /// Creates a success result.
    /// </summary>
    public static BoostMeasureResult Success(BoostMeasureResponse response) {
        // On success ErrorMessage stays null, and on failure Response stays null. Callers should
        // check IsSuccess before reading either.
        return new BoostMeasureResult {
            IsSuccess = true,
            Response = response
        };
    }

    /// <summary>
    /// Creates a failure result.
    /// </summary>
    public static BoostMeasureResult Failure(string errorMessage) {
        return new BoostMeasureResult {
            IsSuccess = false,
            ErrorMessage = errorMessage
        };
    }
}
