/*
 * Tests the AuthenticateUserUseCase paths other than plain e-mail-code sign-in, against the shared
 * BackendStub. These are restoring a saved session in a new ApiHttpClient, logging out, Telegram
 * phone-code sign-in and the Google browser flow. Where the test itself performs the sign-in, the
 * Client is built directly instead of through SignInAsync.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Infrastructure.Api;

namespace TelroRex.Tests.Backend;

/// <summary>The sign-in screen's other jobs: restore at the next start, logout, Telegram, Google.</summary>
public sealed class LoginTests(BackendFixture fixture) : IClassFixture<BackendFixture>
{
    [Fact]
    public async Task SavedSession_IsRestoredAtTheNextStart_UntilLogout()
    {
        using var client = await fixture.SignInAsync();
        // A second ApiHttpClient over the same SecureTokenStorage acts as the app's next launch: a
        // new instance that reads the token folder the first client wrote.
        using var nextStart = new ApiHttpClient(Options.Create(new VpnApiOptions { BaseUrl = fixture.Backend.BaseUrl }),
            client.Tokens, new AuthRefreshCoordinator(), NullLogger<ApiHttpClient>.Instance);
        var auth = new AuthenticateUserUseCase(nextStart, client.Tokens, NullLogger<AuthenticateUserUseCase>.Instance);

        Assert.True((await auth.RestoreSessionAsync()).IsSuccess);
        Assert.NotNull(nextStart.AuthToken);

        // After logout the token must be gone both from this client and from storage, so the
        // second restore fails.
        await auth.LogoutAsync("logout.user");

        Assert.Null(nextStart.AuthToken);
        Assert.False((await auth.RestoreSessionAsync()).IsSuccess);
    }

    [Fact]
    public async Task Telegram_SignsInByPhoneCode()
    {
        using var client = new Client(fixture.Backend.BaseUrl, BackendFixture.NewEmail());
        // The random suffix keeps phone numbers apart across runs against the shared stub.
        var phone = "+1415555" + Random.Shared.Next(1000, 9999);

        Assert.True((await client.Auth.SendTelegramCodeAsync(phone, "en")).IsSuccess);
        Assert.True((await client.Auth.ExecuteTelegramAsync(phone, fixture.Backend.LastCode(phone)!, rememberMe: true)).IsSuccess);
        Assert.True(await client.Tokens.HasSavedTokenAsync());
    }

    [Fact]
    public async Task Google_IsPendingUntilTheBrowserApproves()
    {
        using var client = new Client(fixture.Backend.BaseUrl, BackendFixture.NewEmail());
        var start = await client.Auth.StartGoogleSignInAsync("en");
        // Until the browser visits the flow's URL, polling reports pending rather than success or
        // failure.
        Assert.True((await client.Auth.PollGoogleSignInAsync(start.FlowId!, rememberMe: true)).IsPending);

        using var browser = new HttpClient();
        (await browser.GetAsync($"{start.Url}&email={Uri.EscapeDataString(client.Email)}")).EnsureSuccessStatusCode();
        var poll = await client.Auth.PollGoogleSignInAsync(start.FlowId!, rememberMe: true);

        Assert.True(poll.IsSuccess);
        Assert.NotNull(client.Api.AuthToken);
    }
}
