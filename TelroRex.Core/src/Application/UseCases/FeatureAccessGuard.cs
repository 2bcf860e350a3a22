using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Centralized feature access check for subscription-gated use cases.
/// </summary>
public static class FeatureAccessGuard
{
    /// <summary>
    /// Checks whether the current user has access to the given feature.
    /// Returns <c>null</c> when access is granted; returns a
    /// <see cref="GameBoostRoutingResult{T}"/> with the denial message when blocked.
    /// </summary>
    public static async Task<GameBoostRoutingResult<T>?> CheckAccessAsync<T>(
        ISubscriptionService subscriptionService,
        FeatureType feature,
        CancellationToken cancellationToken = default)
    {
        // Throws rather than returning a failure result, so a missing service surfaces as an
        // exception to the caller's own catch block.
        ArgumentNullException.ThrowIfNull(subscriptionService);

        // Access is decided per call with no caching, so a plan change takes effect on the next
        // operation.
        if (!await subscriptionService.HasFeatureAccessAsync(feature, cancellationToken).ConfigureAwait(false))
        {
            return GameBoostRoutingResults.Failure<T>(subscriptionService.GetFeatureAccessDeniedMessage(feature));
        }

        // A null result means access was granted; callers must test for null before going on to
        // the repository.
        return null;
    }

    /// <summary>
    /// Non-generic variant for commands that return <see cref="GameBoostRoutingResult"/>.
    /// </summary>
    public static async Task<GameBoostRoutingResult?> CheckAccessAsync(
        ISubscriptionService subscriptionService,
        FeatureType feature,
        CancellationToken cancellationToken = default)
    {
        // Kept in step with the generic variant so both result shapes deny access in the same way.
        ArgumentNullException.ThrowIfNull(subscriptionService);

        if (!await subscriptionService.HasFeatureAccessAsync(feature, cancellationToken).ConfigureAwait(false))
        {
            return GameBoostRoutingResult.Failure(
                subscriptionService.GetFeatureAccessDeniedMessage(feature));
        }

        // Null means granted, the same contract as the generic variant.
        return null;
    }
}
