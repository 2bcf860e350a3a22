using System.Net;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Domain.Repositories;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for getting AI route recommendation.
/// </summary>
public sealed class GetBoostAiRouteUseCase {
    private readonly IGameBoostRepository _gameBoostRepository;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<GetBoostAiRouteUseCase> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetBoostAiRouteUseCase"/> class.
    /// </summary>
    /// <param name="gameBoostRepository">Game Boost repository (not null).</param>
    /// <param name="subscriptionService">Subscription service (not null).</param>
    /// <param name="logger">Logger (not null).</param>
    /// <exception cref="ArgumentNullException">Thrown when any parameter is null.</exception>
    public GetBoostAiRouteUseCase(
        IGameBoostRepository gameBoostRepository,
        ISubscriptionService subscriptionService,
        ILogger<GetBoostAiRouteUseCase> logger) {
        _gameBoostRepository = gameBoostRepository ?? throw new ArgumentNullException(nameof(gameBoostRepository));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets AI route recommendation for specified apps.
    /// </summary>
    /// <param name="targetApps">Comma-separated app names (optional, defaults to discord).</param>
    /// <param name="preferLowestPing">Whether to prefer the lowest-ping route (optional).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>AI route result.</returns>
    public async Task<BoostAiRouteResult> ExecuteAsync(
        string? targetApps = null,
        bool preferLowestPing = false,
        CancellationToken cancellationToken = default) {
        try {
            // Check subscription access first
            var hasAccess = await _subscriptionService
                .HasFeatureAccessAsync(FeatureType.GameBoost, cancellationToken)
                .ConfigureAwait(false);

            // The subscription is checked before any repository call, so denied users cause no
            // route request.
            if (!hasAccess) {
                var errorMessage = _subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.GameBoost);
                _logger.LogWarning("AI Route access denied - subscription check failed");
                return BoostAiRouteResult.Failure(errorMessage);
            }

            // The "discord" shown here only labels the log. The repository still receives the
            // original, possibly null targetApps.
            _logger.LogInformation("Getting AI route recommendation for apps: {Apps}, preferLowestPing: {PreferLowestPing}", 
              targetApps ?? "discord", preferLowestPing);

            var response = await _gameBoostRepository
                .GetBoostAiRouteAsync(targetApps, preferLowestPing, cancellationToken)
                .ConfigureAwait(false);

            // Assumes the repository returns a non-null response. A null would throw here and be
            // reported through the generic failure branch.
            _logger.LogInformation("AI route recommendation: server {ServerId}, reason: {Reason}",
                response.ServerId, response.Reason);

            return BoostAiRouteResult.Success(response);
        }
        catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.PaymentRequired) {
            _logger.LogWarning("AI route recommendation denied by API - subscription required");
            return BoostAiRouteResult.Failure(_subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.GameBoost));
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Failed to get AI route recommendation");
            // Other failures are returned as a result carrying the exception message instead of
            // being thrown to the caller.
            return BoostAiRouteResult.Failure($"Failed to get recommendation: {ex.Message}");
        }
    }
}
