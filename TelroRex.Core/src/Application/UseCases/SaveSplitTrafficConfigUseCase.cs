using System.Net;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Infrastructure.Api;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for saving split traffic configuration.
/// </summary>
public sealed class SaveSplitTrafficConfigUseCase {
    private readonly ISplitTrafficRepository _splitTrafficRepository;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<SaveSplitTrafficConfigUseCase> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SaveSplitTrafficConfigUseCase"/> class.
    /// </summary>
    /// <param name="splitTrafficRepository">Split traffic repository (not null).</param>
    /// <param name="subscriptionService">Subscription service (not null).</param>
    /// <param name="logger">Logger (not null).</param>
    /// <exception cref="ArgumentNullException">Thrown when any parameter is null.</exception>
    public SaveSplitTrafficConfigUseCase(
        ISplitTrafficRepository splitTrafficRepository,
        ISubscriptionService subscriptionService,
        ILogger<SaveSplitTrafficConfigUseCase> logger) {
        _splitTrafficRepository = splitTrafficRepository ?? throw new ArgumentNullException(nameof(splitTrafficRepository));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Saves the split traffic configuration.
    /// </summary>
    /// <param name="config">Configuration to save (not null).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Save config result.</returns>
    /// <exception cref="ArgumentNullException">Thrown when config is null.</exception>
    public async Task<SaveConfigResult> ExecuteAsync(
        SplitTrafficConfigRequest config,
        CancellationToken cancellationToken = default) {
        // The null check sits outside the try, so a null config throws to the caller instead of
        // becoming a failure result.
        ArgumentNullException.ThrowIfNull(config);

        try {
            // Check subscription access first
            var hasAccess = await _subscriptionService
                .HasFeatureAccessAsync(FeatureType.SplitTraffic, cancellationToken)
                .ConfigureAwait(false);

            // The access check comes before the save, so a denied user's configuration is never
            // sent to the repository.
            if (!hasAccess) {
                var errorMessage = _subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.SplitTraffic);
                _logger.LogWarning("Split Traffic save access denied - subscription check failed");
                return SaveConfigResult.Failure(errorMessage);
            }

            _logger.LogInformation("Saving split traffic configuration. Enabled: {Enabled}", config.Enabled);

            // Success is reported only if this call completes without throwing.
            await _splitTrafficRepository
                .SaveSplitTrafficConfigAsync(config, cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation("Split traffic configuration saved successfully");

            return SaveConfigResult.Success();
        }
        catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.PaymentRequired) {
            // A 402 from the API during save gives the same denial message as the local check.
            _logger.LogWarning("Split traffic config save denied by API - subscription required");
            return SaveConfigResult.Failure(_subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.SplitTraffic));
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Failed to save split traffic configuration");
            // Other save errors are returned as a failure with the exception message. Whether a
            // partial save took effect is not checked here.
            return SaveConfigResult.Failure($"Failed to save configuration: {ex.Message}");
        }
    }
}
