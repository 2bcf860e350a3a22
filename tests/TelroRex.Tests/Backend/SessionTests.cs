/*
 * Covers sign-in, the subscription gate, device revocation and connect credentials against the
 * shared BackendStub. Each test signs in its own account. Plan-dependent steps switch the plan
 * with SetPlan, so one test checks both the refused and the allowed outcome.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Tests.Backend;

/// <summary>Sign-in, session, plan gate, server list and connect credentials against the stand-in.</summary>
public sealed class SessionTests(BackendFixture fixture) : IClassFixture<BackendFixture>
{
    [Fact]
    public async Task SignInByEmailCode_ThenListsAvailableServers()
    {
        using var client = await fixture.SignInAsync();

        var servers = await new GetAvailableServersUseCase(client.Service, NullLogger<GetAvailableServersUseCase>.Instance).ExecuteAsync();

        Assert.True(await client.Tokens.HasSavedTokenAsync());
        // The ids come from the stub's server list and are compared in order.
        Assert.Equal(["se-sto-1", "de-fra-1", "nl-ams-1", "us-nyc-1"], servers.Select(s => s.Id));
        // Every server must report SRSP support and a loopback endpoint.
        Assert.All(servers, s => Assert.True(s.HasSrspSupport && s.Endpoint == "127.0.0.1"));
    }

    [Fact]
    public async Task WrongCode_IsRefused()
    {
        var email = BackendFixture.NewEmail();
        using var client = new Client(fixture.Backend.BaseUrl, email);
        await client.Auth.SendCodeAsync(email, "en");
        // Picks whichever of two fixed codes differs from the issued one, so the attempt is wrong
        // whatever code the stub generated.
        var wrong = fixture.Backend.LastCode(email) == "123456" ? "654321" : "123456";

        var result = await client.Auth.ExecuteAsync(email, wrong, rememberMe: true);

        Assert.False(result.IsSuccess);
        Assert.NotNull(result.ErrorMessage);
        // A refused code must leave nothing behind: no token in memory and none saved.
        Assert.Null(client.Api.AuthToken);
        Assert.False(await client.Tokens.HasSavedTokenAsync());
    }

    [Fact]
    public async Task UnpaidAccount_IsDeniedGameBoost_UntilATestSetsAPlan()
    {
        using var client = await fixture.SignInAsync();

        Assert.False(await client.Subscription.HasActiveSubscriptionAsync());
        var denied = await FeatureAccessGuard.CheckAccessAsync(client.Subscription, FeatureType.GameBoost);
        // A denial is a result whose message equals the subscription service's own text for
        // GameBoost. A null result means access is granted, as the premium step shows.
        Assert.Equal(client.Subscription.GetFeatureAccessDeniedMessage(FeatureType.GameBoost), denied?.ErrorMessage);

        fixture.Backend.SetPlan(client.Email, "basic_monthly");
        Assert.True(await client.Subscription.HasActiveSubscriptionAsync());
        // A basic_monthly plan counts as active yet does not unlock GameBoost, so the guard still
        // returns a denial.
        Assert.NotNull(await FeatureAccessGuard.CheckAccessAsync(client.Subscription, FeatureType.GameBoost));

        fixture.Backend.SetPlan(client.Email, "premium");
        Assert.Null(await FeatureAccessGuard.CheckAccessAsync(client.Subscription, FeatureType.GameBoost));
    }

    [Fact]
    public async Task SessionRevokedFromAnotherDevice_ClearsTheSavedToken()
    {
        using var revoked = await fixture.SignInAsync();
        using var other = await fixture.SignInAsync(revoked.Email);
        // The other device in the list is the revoked client's session.
        var device = (await other.Service.ListDevicesAsync()).Single(d => !d.IsCurrentDevice);
        await other.Service.RevokeDeviceAsync(device.DeviceId);
        SessionRevokeReason? reason = null;
        // The handler is attached after the revocation but before the next request, since it is
        // that request that raises the event.
        revoked.Api.AccessRevoked += (_, e) => reason = e.Reason;

        // The Forbidden response surfaces as an HttpRequestException. It must also raise
        // AccessRevoked with DeviceRevoked and clear the token both in memory and in storage.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => revoked.Service.RefreshServersAsync());

        Assert.Equal(HttpStatusCode.Forbidden, ex.StatusCode);
        Assert.Equal(SessionRevokeReason.DeviceRevoked, reason);
        Assert.Null(revoked.Api.AuthToken);
        Assert.False(await revoked.Tokens.HasSavedTokenAsync());
    }

    [Fact]
    public async Task SignedConnect_GivesSrspCredentials_OnlyWithAPlan()
    {
        using var client = await fixture.SignInAsync();

        // Without a plan, the credentials call throws with status 402 PaymentRequired.
        var unpaid = await Assert.ThrowsAsync<HttpRequestException>(() => client.Service.RequestCredentialsAsync("se-sto-1"));
        Assert.Equal(HttpStatusCode.PaymentRequired, unpaid.StatusCode);

        fixture.Backend.SetPlan(client.Email, "basic");
        var credentials = await client.Service.RequestCredentialsAsync("se-sto-1");

        Assert.True(credentials.IsValid());
        // Host and port are compared as one tuple after IsValid has passed.
        Assert.Equal(("127.0.0.1", 44301), (credentials.Srsp!.Host, credentials.Srsp.Port));
        Assert.False(string.IsNullOrEmpty(credentials.Srsp.Uuid));
    }
}
