/*
 * Fetches the current GameBoost routing status from the repository once the subscription check
 * allows the GameBoost feature. A denied check returns the guard's failure result unchanged, and
 * otherwise the status is wrapped in a success result. Exceptions other than a revoked session or
 * cancellation are logged and reported as a failure carrying the exception message.
 */
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using ValreDor.GameBoost.Shared.Profiles;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Use case for getting GameBoost routing status.
/// </summary>
public sealed class GetGameBoostStatusUseCase
{
    private readonly IGameBoostRoutingRepository _repo;
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<GetGameBoostStatusUseCase> _logger;

    public GetGameBoostStatusUseCase(
        IGameBoostRoutingRepository repo,
        ISubscriptionService subscriptionService,
        ILogger<GetGameBoostStatusUseCase> logger)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<GameBoostRoutingResult<GameBoostStatusDto>> ExecuteAsync(
        CancellationToken cancellationToken = default)
    {
        // The access check sits inside the try, so an exception thrown while checking the
        // subscription is also caught and reported as a status failure.
        try
        {
            var denied = await FeatureAccessGuard.CheckAccessAsync<GameBoostStatusDto>(
                _subscriptionService, FeatureType.GameBoost, cancellationToken).ConfigureAwait(false);
            if (denied is not null) return denied;

            var status = await _repo.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            return GameBoostRoutingResults.Success(status);
        }
        catch (Exception ex) when (ex is not (SessionRevokedException or OperationCanceledException))
        {
            _logger.LogError(ex, "Failed to get GameBoost routing status");
            return GameBoostRoutingResults.Failure<GameBoostStatusDto>("Failed to get status: " + ex.Message);
        }
    }
}
