/*
 * Deletes one GameBoost routing profile by id after the subscription check permits the GameBoost
 * feature. Removal returns no payload, so this uses the non-generic result and the non-generic
 * guard overload, and a success carries only the flag.
 */
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for removing a GameBoost routing profile.
/// </summary>
public sealed class RemoveGameBoostProfileUseCase
{
    private readonly IGameBoostRoutingRepository _repo;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<RemoveGameBoostProfileUseCase> _logger;

    public RemoveGameBoostProfileUseCase(
        IGameBoostRoutingRepository repo,
        ISubscriptionService subscriptionService,
        ILogger<RemoveGameBoostProfileUseCase> logger)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<GameBoostRoutingResult> ExecuteAsync(
        Guid profileId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // This is the non-generic overload of CheckAccessAsync, which yields a
            // GameBoostRoutingResult matching this method's return type.
            var denied = await FeatureAccessGuard.CheckAccessAsync(
                _subscriptionService, FeatureType.GameBoost, cancellationToken).ConfigureAwait(false);
            if (denied is not null) return denied;

            // Success depends only on this call completing, because the method does no lookup of
            // the id beforehand.
            await _repo.RemoveProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
            return GameBoostRoutingResult.Success();
        }
        catch (Exception ex) when (ex is not (SessionRevokedException or OperationCanceledException))
        {
            // A revoked session and cancellation pass through to the caller.
            _logger.LogError(ex, "Failed to remove GameBoost profile");
            return GameBoostRoutingResult.Failure("Failed to remove profile: " + ex.Message);
        }
    }
}
