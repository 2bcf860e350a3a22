/*
 * Turns one GameBoost routing profile on or off by id, after the subscription check grants the
 * GameBoost feature. The enabled flag chooses between the repository's enable and disable calls,
 * and the profile that call returns is the success payload. Other exceptions, except a revoked
 * session or cancellation, are logged with the requested flag and returned as a failure.
 */
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using ValreDor.GameBoost.Shared.Profiles;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for enabling/disabling a GameBoost routing profile.
/// </summary>
public sealed class SetGameBoostProfileEnabledUseCase
{
    private readonly IGameBoostRoutingRepository _repo;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<SetGameBoostProfileEnabledUseCase> _logger;

    public SetGameBoostProfileEnabledUseCase(
        IGameBoostRoutingRepository repo,
        ISubscriptionService subscriptionService,
        ILogger<SetGameBoostProfileEnabledUseCase> logger)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<GameBoostRoutingResult<GameBoostProfileDto>> ExecuteAsync(
        Guid profileId,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var denied = await FeatureAccessGuard.CheckAccessAsync<GameBoostProfileDto>(
                _subscriptionService, FeatureType.GameBoost, cancellationToken).ConfigureAwait(false);
            if (denied is not null) return denied;

            // Only one repository call runs: true calls EnableProfileAsync and false calls
            // DisableProfileAsync, and both yield a GameBoostProfileDto.
            var result = enabled
                ? await _repo.EnableProfileAsync(profileId, cancellationToken).ConfigureAwait(false)
                : await _repo.DisableProfileAsync(profileId, cancellationToken).ConfigureAwait(false);

            return GameBoostRoutingResults.Success(result);
        }
        catch (Exception ex) when (ex is not (SessionRevokedException or OperationCanceledException))
        {
            // The requested flag is logged as the structured Enabled property, so the log shows
            // which change was attempted when it failed.
            _logger.LogError(ex, "Failed to set GameBoost profile enabled={Enabled}", enabled);
            return GameBoostRoutingResults.Failure<GameBoostProfileDto>("Failed to update profile: " + ex.Message);
        }
    }
}
