/*
 * Exercises account-level calls of VpnApiService, and the use cases built on it, against a
 * BackendStub that BackendFixture starts once and shares across the class's tests. Each test signs
 * in a fresh account with a random e-mail, so tests do not see each other's devices, families or
 * plans. The exception is where a second client deliberately signs into the same e-mail. Codes a
 * user would read from mail or SMS are fetched from the stub with LastCode, and paid features are
 * unlocked by calling SetPlan on the stub between steps.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Infrastructure.Api;
using TelroRex.Core.Infrastructure.Boost;
using TelroRex.Services;

namespace TelroRex.Tests.Backend;

/// <summary>Account, family, parental, preferences, split traffic, boost and support replies against the stand-in.</summary>
public sealed class AccountTests(BackendFixture fixture) : IClassFixture<BackendFixture>
{
    [Fact]
    public async Task Phone_IsLinkedByCode()
    {
        using var client = await fixture.SignInAsync();
        // A random four-digit suffix keeps phone numbers of repeated runs apart in the shared
        // stub. Random.Next(1000, 9999) yields 1000 through 9998, so the number always has the
        // same length.
        var phone = "+1415555" + Random.Shared.Next(1000, 9999);

        await client.Service.StartPhoneVerificationAsync(phone);
        // The code must be sent before it is read. LastCode returns the latest code the stub
        // issued for this phone, and the null-forgiving operator assumes
        // StartPhoneVerificationAsync produced one.
        await client.Service.VerifyPhoneAsync(phone, fixture.Backend.LastCode(phone)!);

        var status = await client.Service.GetPhoneAsync();
        Assert.Equal((phone, true), (status.PhoneE164, status.Verified));
    }

    [Fact]
    public async Task Devices_AreListed_AndOneIsRevoked()
    {
        using var first = await fixture.SignInAsync();
        // Signing in again with the first client's e-mail registers a second device on the same
        // account, which is why the list holds exactly two entries.
        using var second = await fixture.SignInAsync(first.Email);

        var devices = await second.Service.ListDevicesAsync();
        Assert.Equal(2, devices.Count);
        // The device that is not the caller's belongs to the first client. Revoking it leaves only
        // the second client's own device, which the next line checks.
        await second.Service.RevokeDeviceAsync(devices.Single(d => !d.IsCurrentDevice).DeviceId);

        Assert.True((await second.Service.ListDevicesAsync()).Single().IsCurrentDevice);
    }

    [Fact]
    public async Task Family_IsCreated_AndItsInvitationAcceptedByASecondAccount()
    {
        using var owner = await fixture.SignInAsync();
        using var invitee = await fixture.SignInAsync();
        // A fresh account belongs to no family yet, so GetFamilyAsync returns null before
        // creation.
        Assert.Null(await owner.Service.GetFamilyAsync());

        var family = await owner.Service.CreateFamilyAsync("Home", 5);
        var invitation = await owner.Service.CreateInvitationAsync(invitee.Email, "member");
        await invitee.Service.AcceptInvitationAsync(invitation.Token);

        Assert.Equal(family.Id, (await invitee.Service.GetFamilyAsync())?.Id);
        // The comparison is order-sensitive: the owner must be listed before the invitee.
        Assert.Equal([owner.Email, invitee.Email], (await owner.Service.ListMembersAsync()).Select(m => m.Email));
    }

    [Fact]
    public async Task ParentalRule_IsAdded_AndListed()
    {
        using var client = await fixture.SignInAsync();
        var profile = await client.Service.CreateProfileAsync("Kids", "School days");

        await client.Service.AddRuleAsync(profile.Id, "block_domain", "games.example", 1);

        var rule = Assert.Single(await client.Service.ListRulesAsync(profile.Id));
        Assert.Equal((profile.Id, "block_domain", "games.example"), (rule.ProfileId, rule.RuleType, rule.Target));
    }

    [Fact]
    public async Task AdBlocking_IsToggled_AndReadBack()
    {
        using var client = await fixture.SignInAsync();
        // A new account starts with ad blocking off, so the later true can only come from the set
        // call.
        Assert.False(await client.Service.GetAdblockEnabledAsync());

        await client.Service.SetAdblockEnabledAsync(true);

        Assert.True(await client.Service.GetAdblockEnabledAsync());
    }

    [Fact]
    public async Task SplitTraffic_IsRefusedUnpaid_AndSavedWithAPlan()
    {
        using var client = await fixture.SignInAsync();
        var get = new GetSplitTrafficConfigUseCase(client.Service, client.Subscription, NullLogger<GetSplitTrafficConfigUseCase>.Instance);
        var save = new SaveSplitTrafficConfigUseCase(client.Service, client.Subscription, NullLogger<SaveSplitTrafficConfigUseCase>.Instance);
        var config = new SplitTrafficConfigRequest { GamesServerId = "de-fra-1", DefaultServerId = "se-sto-1", Enabled = true };

        // Without a plan, the save use case reports failure instead of throwing. The same request
        // is reused after SetPlan, so only the plan differs between the two attempts.
        Assert.False((await save.ExecuteAsync(config)).IsSuccess);

        fixture.Backend.SetPlan(client.Email, "premium_yearly");
        Assert.True((await save.ExecuteAsync(config)).IsSuccess);
        var read = await get.ExecuteAsync();
        // Only the games server and the enabled flag are read back. A null Response makes the
        // tuple differ and fails the assertion.
        Assert.Equal(("de-fra-1", true), (read.Response?.GamesServerId, read.Response?.Enabled));
    }

    [Fact]
    public async Task BoostMeasure_ReturnsARowPerServer()
    {
        using var client = await fixture.SignInAsync();
        // MeasureBoostUseCase takes the subscription service, so a plan is set on the stub before
        // it runs.
        fixture.Backend.SetPlan(client.Email, "premium");

        // client.Service fills two constructor parameters here.
        var boost = new MeasureBoostUseCase(client.Service, client.Service, new TcpLocalProbeEngine(), client.Subscription,
            NullLogger<MeasureBoostUseCase>.Instance);

        var measured = await boost.ExecuteAsync();

        Assert.True(measured.IsSuccess, measured.ErrorMessage);
        // Both id lists are sorted before comparing. Results may come back in any order, but there
        // must be exactly one row per server, with none missing or extra.
        Assert.Equal((await client.Service.GetAllServersAsync()).Select(s => s.Id).Order(), measured.Response!.Results.Select(r => r.ServerId).Order());
    }

    [Fact]
    public async Task SupportReply_IsShownOnce_AndMarkedDelivered()
    {
        using var client = await fixture.SignInAsync();
        // Posts a reply on the stub for this account; the notification service is expected to pick
        // it up on its next poll.
        fixture.Backend.PostSupportReply(client.Email, "Support", "We fixed it");
        var notifications = new RecordingNotifications();
        using var service = new SupportReplyNotificationService(client.Api, notifications, NullLogger<SupportReplyNotificationService>.Instance);

        await service.PollOnceAsync();
        // A second poll by the same instance must not show the reply again.
        await service.PollOnceAsync();
        // A separate service instance shares the API client and the recorder with the first. The
        // single entry asserted below shows this new instance does not show the reply again
        // either, which the test name ties to the reply being marked delivered.
        using var later = new SupportReplyNotificationService(client.Api, notifications, NullLogger<SupportReplyNotificationService>.Instance);
        await later.PollOnceAsync();

        // RecordingNotifications formats each entry as the title, a colon and a space, then the
        // message.
        Assert.Equal(["Support: We fixed it"], notifications.Shown);
    }
}
