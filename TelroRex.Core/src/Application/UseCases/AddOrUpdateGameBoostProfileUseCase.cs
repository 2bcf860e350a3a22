/*
 * Saves a GameBoost routing profile through the repository, but only after the subscription check
 * in FeatureAccessGuard grants the GameBoost feature. A denial is returned unchanged as a failed
 * typed result. The profile the repository returns becomes the success payload. Any other
 * exception is logged and turned into a failure whose message ends with the exception text, except
 * a revoked session or cancellation, which propagate.
 */
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using ValreDor.GameBoost.Shared.Profiles;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for adding or updating a GameBoost routing profile.
/// </summary>
public sealed class AddOrUpdateGameBoostProfileUseCase
{
    private readonly IGameBoostRoutingRepository _repo;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<AddOrUpdateGameBoostProfileUseCase> _logger;

    public AddOrUpdateGameBoostProfileUseCase(
        IGameBoostRoutingRepository repo,
        ISubscriptionService subscriptionService,
        ILogger<AddOrUpdateGameBoostProfileUseCase> logger)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<GameBoostRoutingResult<GameBoostProfileDto>> ExecuteAsync(
        GameBoostProfileDto profile,
        CancellationToken cancellationToken = default)
    {
        // This check sits outside the try block, so a null profile throws ArgumentNullException to
        // the caller instead of becoming a failure result.
        ArgumentNullException.ThrowIfNull(profile);

        try
        {
            // Check subscription allows GameBoost routing profiles
            var denied = await FeatureAccessGuard.CheckAccessAsync<GameBoostProfileDto>(
                _subscriptionService, FeatureType.GameBoost, cancellationToken).ConfigureAwait(false);
            if (denied is not null) return denied;

            // The caller receives the profile the repository returns, not the input object.
            var result = await _repo.AddOrUpdateProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            return GameBoostRoutingResults.Success(result);
        }
        catch (Exception ex) when (ex is not (SessionRevokedException or OperationCanceledException))
        {
            _logger.LogError(ex, "Failed to add/update GameBoost profile");
            return GameBoostRoutingResults.Failure<GameBoostProfileDto>("Failed to save profile: " + ex.Message);
        }
    }
}
