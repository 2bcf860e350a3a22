/*
 * Loads the split traffic configuration after a subscription check and wraps it in a
 * SplitTrafficConfigResult. The check runs before the repository call, so a user without access
 * never triggers a configuration fetch. ExecuteAsync turns every outcome into a result rather than
 * an exception: a local denial, a 402 Payment Required from the HTTP layer and any other exception
 * each become a failure with a message.
 */
using System.Net;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for getting split traffic configuration.
/// </summary>
public sealed class GetSplitTrafficConfigUseCase {
    private readonly ISplitTrafficRepository _splitTrafficRepository;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<GetSplitTrafficConfigUseCase> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetSplitTrafficConfigUseCase"/> class.
    /// </summary>
    /// <param name="splitTrafficRepository">Split traffic repository (not null).</param>
    /// <param name="subscriptionService">Subscription service (not null).</param>
    /// <param name="logger">Logger (not null).</param>
    /// <exception cref="ArgumentNullException">Thrown when any parameter is null.</exception>
    public GetSplitTrafficConfigUseCase(
        ISplitTrafficRepository splitTrafficRepository,
        ISubscriptionService subscriptionService,
        ILogger<GetSplitTrafficConfigUseCase> logger) {
        _splitTrafficRepository = splitTrafficRepository ?? throw new ArgumentNullException(nameof(splitTrafficRepository));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets the current split traffic configuration.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Split traffic config result.</returns>
    public async Task<SplitTrafficConfigResult> ExecuteAsync(
        CancellationToken cancellationToken = default) {
        // The try also covers the access check, so an exception from HasFeatureAccessAsync,
        // including cancellation, becomes a failure result instead of propagating.
        try {
            // Check subscription access first
            var hasAccess = await _subscriptionService
                .HasFeatureAccessAsync(FeatureType.SplitTraffic, cancellationToken)
                .ConfigureAwait(false);

            // Returning here skips the repository entirely; the message comes from the
            // subscription service, not from this class.
            if (!hasAccess) {
                var errorMessage = _subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.SplitTraffic);
                _logger.LogWarning("Split Traffic access denied - subscription check failed");
                return SplitTrafficConfigResult.Failure(errorMessage);
            }

            _logger.LogInformation("Getting split traffic configuration");

            var config = await _splitTrafficRepository
                .GetSplitTrafficConfigAsync(cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation("Split traffic configuration loaded. Enabled: {Enabled}", config.Enabled);

            return SplitTrafficConfigResult.Success(config);
        }
        catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.PaymentRequired) {
            // The when filter matches only status 402, so this path reports the same denial
            // message as the local check. Other HttpRequestExceptions fall through to the general
            // catch.
            _logger.LogWarning("Split traffic config denied by API - subscription required");
            return SplitTrafficConfigResult.Failure(_subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.SplitTraffic));
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Failed to get split traffic configuration");
            // The exception text is appended to a fixed prefix, so the caller sees "Failed to load
            // configuration: " followed by that message.
            return SplitTrafficConfigResult.Failure($"Failed to load configuration: {ex.Message}");
        }
    }
}
