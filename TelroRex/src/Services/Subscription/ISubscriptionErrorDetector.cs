namespace TelroRex.Services.Subscription;

/// <summary>
/// Tells a plan denial apart from other failures, so screens show the upgrade notice for it.
/// </summary>
public interface ISubscriptionErrorDetector
{
    bool IsSubscriptionError(string? message);
}
