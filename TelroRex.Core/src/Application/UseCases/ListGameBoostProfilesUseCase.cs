/*
 * Lists the stored GameBoost routing profiles, gated by the same subscription check as the other
 * GameBoost use cases. When the check denies access, its failure result is returned and the
 * repository is not called. Otherwise the repository's list is returned as the success payload.
 */
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using ValreDor.GameBoost.Shared.Profiles;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for listing GameBoost routing profiles.
/// </summary>
public sealed class ListGameBoostProfilesUseCase
{
    private readonly IGameBoostRoutingRepository _repo;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<ListGameBoostProfilesUseCase> _logger;

    public ListGameBoostProfilesUseCase(
        IGameBoostRoutingRepository repo,
        ISubscriptionService subscriptionService,
        ILogger<ListGameBoostProfilesUseCase> logger)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<GameBoostRoutingResult<IReadOnlyList<GameBoostProfileDto>>> ExecuteAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The guard is asked for a result typed to the list, so a denial can be returned
            // straight from this method without conversion.
            var denied = await FeatureAccessGuard.CheckAccessAsync<IReadOnlyList<GameBoostProfileDto>>(
                _subscriptionService, FeatureType.GameBoost, cancellationToken).ConfigureAwait(false);
            if (denied is not null) return denied;

            // The list is passed through as the repository returns it, and an empty list is still
            // a success.
            var profiles = await _repo.ListProfilesAsync(cancellationToken).ConfigureAwait(false);
            return GameBoostRoutingResults.Success(profiles);
        }
        catch (Exception ex) when (ex is not (SessionRevokedException or OperationCanceledException))
        {
            // Every other exception becomes a failure result; a revoked session and cancellation
            // pass through to the caller.
            _logger.LogError(ex, "Failed to list GameBoost profiles");
            // The message joins a fixed prefix with the exception text, e.g. "Failed to list
            // profiles: timeout" for an exception whose Message is "timeout".
            return GameBoostRoutingResults.Failure<IReadOnlyList<GameBoostProfileDto>>(
                "Failed to list profiles: " + ex.Message);
        }
    }
}
