using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Services.Subscription;

/// <summary>
/// A message is a plan denial when it is one of the texts <see cref="ISubscriptionService"/> gives
/// for a feature the plan does not grant.
/// </summary>
public sealed class SubscriptionErrorDetector : ISubscriptionErrorDetector
{
    private readonly ISubscriptionService _subscriptionService;

    public SubscriptionErrorDetector(ISubscriptionService subscriptionService)
    {
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
    }

    public bool IsSubscriptionError(string? message) =>
        !string.IsNullOrWhiteSpace(message) &&
        Enum.GetValues<FeatureType>().Any(feature =>
            string.Equals(_subscriptionService.GetFeatureAccessDeniedMessage(feature), message, StringComparison.Ordinal));
}
