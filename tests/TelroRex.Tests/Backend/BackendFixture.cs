/*
 * Supplies the shared test setup. BackendFixture starts one BackendStub per test class and signs
 * clients in through the same e-mail-code flow the login screen uses. Client assembles the app's
 * HTTP, token, auth and subscription objects around that stub's URL, keeps its tokens in its own
 * temporary folder and deletes that folder on disposal. RecordingNotifications captures shown
 * notifications as text for assertions.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TelroRex.Core.Application.Services;
using TelroRex.Core.Application.UseCases;
using TelroRex.Core.Infrastructure.Api;
using TelroRex.Core.Infrastructure.Security;
using TelroRex.Services;
using TelroRex.Stubs.Backend;

namespace TelroRex.Tests.Backend;

/// <summary>
/// The backend stand-in on a loopback port, shared by a test class; each client signs in as its
/// own account.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    public BackendStub Backend { get; private set; } = null!;

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port; tests read the actual address from
    /// Backend.BaseUrl.
    /// </summary>
    public async Task InitializeAsync() => Backend = await BackendStub.StartAsync("http://127.0.0.1:0");

    public Task DisposeAsync() => Backend.DisposeAsync().AsTask();

    /// <summary>
    /// The GUID in N format (32 hex digits, no dashes) makes each address unique, so each call
    /// yields a separate account.
    /// </summary>
    public static string NewEmail() => $"u{Guid.NewGuid():N}@example.test";

    /// <summary>A client signed in by e-mail code, as the login screen does.</summary>
    public async Task<Client> SignInAsync(string? email = null)
    {
        email ??= NewEmail();
        var client = new Client(Backend.BaseUrl, email);
        // Both steps are asserted so that a failed sign-in stops the test here rather than
        // surfacing later as an unrelated API error. Passing rememberMe true saves the tokens into
        // the client's folder.
        Assert.True((await client.Auth.SendCodeAsync(email, "en")).IsSuccess);
        Assert.True((await client.Auth.ExecuteAsync(email, Backend.LastCode(email)!, rememberMe: true)).IsSuccess);
        return client;
    }
}

/// <summary>The app's backend classes as the App joins them, with tokens in a temp folder.</summary>
public sealed class Client : IDisposable
{
    /// <summary>
    /// A fresh temporary folder per Client keeps the token files of different clients apart;
    /// Dispose deletes it.
    /// </summary>
    private readonly string _tokenDir = Directory.CreateTempSubdirectory("telrorex-").FullName;

    public Client(string baseUrl, string email)
    {
        Email = email;
        Tokens = new SecureTokenStorage(_tokenDir);
        // Options.Create wraps the options object directly, with no configuration binding, and
        // each Client gets its own AuthRefreshCoordinator.
        Api = new ApiHttpClient(Options.Create(new VpnApiOptions { BaseUrl = baseUrl }), Tokens,
            new AuthRefreshCoordinator(), NullLogger<ApiHttpClient>.Instance);
        Service = new VpnApiService(Api, NullLogger<VpnApiService>.Instance);
        Auth = new AuthenticateUserUseCase(Api, Tokens, NullLogger<AuthenticateUserUseCase>.Instance);
        // The same ApiHttpClient fills several constructor parameters here, so the repository and
        // the service share one signed-in session.
        Subscription = new SubscriptionService(
            new SubscriptionApiRepository(Api, Api, NullLogger<SubscriptionApiRepository>.Instance),
            new SubscriptionCacheFileStorage(NullLogger<SubscriptionCacheFileStorage>.Instance),
            Api,
            NullLogger<SubscriptionService>.Instance);
    }

    public string Email { get; }
    public SecureTokenStorage Tokens { get; }
    public ApiHttpClient Api { get; }
    public VpnApiService Service { get; }
    public AuthenticateUserUseCase Auth { get; }
    public SubscriptionService Subscription { get; }

    public void Dispose()
    {
        Api.Dispose();
        // recursive: true also removes whatever token files the session wrote into the folder.
        Directory.Delete(_tokenDir, recursive: true);
    }
}

/// <summary>Records the notifications shown.</summary>
public sealed class RecordingNotifications : INotificationService
{
    public List<string> Shown { get; } = [];

    public void AddNotification(string title, string message) => Shown.Add($"{title}: {message}");
}
