/*
 * Checks SubscriptionInfo's plan rules against a fixed clock, and checks that a subscription
 * lookup through ApiHttpClient and SubscriptionApiRepository surfaces a caller's cancellation as
 * OperationCanceledException.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Infrastructure.Api;
using TelroRex.Core.Infrastructure.Security;

namespace TelroRex.Tests;

public class SubscriptionInfoTests
{
    /// <summary>
    /// Every check takes this fixed instant instead of the system clock, so the results do not
    /// depend on when the tests run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// EndDate is Now plus daysLeft, so a negative count gives a subscription that has already
    /// ended.
    /// </summary>
    private static SubscriptionInfo Plan(string planType, int daysLeft) =>
        new() { PlanType = planType, EndDate = Now.AddDays(daysLeft) };

    [Fact]
    public void Plan_rules_grant_features_by_plan_and_end_with_the_subscription()
    {
        var basic = Plan("basic_yearly", 30);
        Assert.True(basic.HasVpnAccess(Now));
        Assert.False(basic.HasProxyAccess(Now));
        Assert.False(basic.HasGameBoostAccess(Now));

        // The mixed-case name must still grant the premium features, so the assertions require
        // plan matching that ignores case.
        var premium = Plan("Premium_Monthly", 3);
        Assert.True(premium.HasProxyAccess(Now) && premium.HasGameBoostAccess(Now) && premium.HasSplitTrafficAccess(Now));
        Assert.False(premium.HasFamilyPlusAccess(Now));
        // Three days before the end counts as expiring soon.
        Assert.True(premium.IsExpiringSoon(Now));

        Assert.True(Plan("family_2years", 100).HasFamilyPlusAccess(Now));
        // A plan named neither basic, premium nor family is expected to get no proxy access.
        Assert.False(Plan("lifetime_vip", 100).HasProxyAccess(Now));

        // One day past EndDate every feature is refused, and the remaining days stop at 0 rather
        // than going to -1.
        var expired = Plan("premium", -1);
        Assert.False(expired.HasVpnAccess(Now));
        Assert.False(expired.HasProxyAccess(Now));
        Assert.Equal(0, expired.GetRemainingDays(Now));
    }

    [Fact]
    public async Task A_subscription_check_the_caller_cancels_is_cancelled_not_transient()
    {
        // The stored session is never written: the folder is not created.
        var api = new ApiHttpClient(Options.Create(new VpnApiOptions { BaseUrl = "http://127.0.0.1:9" }),
            new SecureTokenStorage(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))), new AuthRefreshCoordinator(),
            NullLogger<ApiHttpClient>.Instance);
        api.SetAuthToken("token");
        // The same client instance is passed as both of the first two constructor arguments.
        var repository = new SubscriptionApiRepository(api, api, NullLogger<SubscriptionApiRepository>.Instance);

        // The token is cancelled before the call, so the test expects the cancellation to come
        // through and not to be turned into another kind of failure.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => repository.GetSubscriptionDetailsAsync(new CancellationToken(true)));
    }
}
