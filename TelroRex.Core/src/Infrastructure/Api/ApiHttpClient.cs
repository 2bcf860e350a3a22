/*
 * Wraps one HttpClient whose pipeline sends every request through SessionHandler before the
 * sockets handler. The handler attaches the current access token and records the server clock from
 * each reply's Date header. On a 401 or 403 it decides between a refresh-and-retry and ending the
 * session. Refreshes go through the coordinator, so concurrent 401s share one refresh. The refresh
 * request itself is flagged to go out without a token, which keeps it from triggering another
 * refresh.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelroRex.Core.Application.Ports;

namespace TelroRex.Core.Infrastructure.Api;

/// <summary>
/// The backend's <see cref="HttpClient"/>: base address from <see cref="VpnApiOptions.BaseUrl"/>
/// (setting "VpnApi:BaseUrl") and the session's bearer token. A 401 refreshes the token once
/// (one refresh at a time through <see cref="IAuthRefreshCoordinator"/>) and retries; a session the
/// backend reports revoked is cleared and <see cref="AccessRevoked"/> raised. The replies' Date
/// header sets the server clock (<see cref="IServerTimeProvider"/>).
/// </summary>
public sealed class ApiHttpClient : IApiAuthContext, IServerTimeProvider, IDisposable
{
    /// <summary>
    /// Web defaults with snake_case names, so a property AccessToken maps to "access_token"; the
    /// options are shared with other code in the assembly.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>Set on a request that must go without the session (the refresh itself).</summary>
    private static readonly HttpRequestOptionsKey<bool> WithoutSession = new("TelroRex.WithoutSession");

    private readonly ISecureTokenStorage _tokenStorage;
    private readonly IAuthRefreshCoordinator _refreshCoordinator;
    private readonly ILogger<ApiHttpClient> _logger;
    /// <summary>
    /// Read by the handler on every request; changes go through SetAuthToken so that TokenChanged
    /// fires.
    /// </summary>
    private string? _authToken;
    /// <summary>
    /// Server Date minus the local clock, overwritten by every reply that carries a Date header. It
    /// starts at zero, so UtcNow equals local time until the first such reply.
    /// </summary>
    private TimeSpan _serverClockOffset;

    public ApiHttpClient(
        IOptions<VpnApiOptions> options,
        ISecureTokenStorage tokenStorage,
        IAuthRefreshCoordinator refreshCoordinator,
        ILogger<ApiHttpClient> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        _tokenStorage = tokenStorage ?? throw new ArgumentNullException(nameof(tokenStorage));
        _refreshCoordinator = refreshCoordinator ?? throw new ArgumentNullException(nameof(refreshCoordinator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        HttpClient = new HttpClient(new SessionHandler(this) { InnerHandler = new SocketsHttpHandler() })
        {
            // A BaseUrl ending in any number of slashes ends in exactly one, so relative endpoint
            // paths append to its last segment instead of replacing it.
            BaseAddress = new Uri(options.Value.BaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(options.Value.TimeoutSeconds),
        };
    }

    public HttpClient HttpClient { get; }

    public string? AuthToken => _authToken;

    /// <summary>
    /// The estimate is no finer than the Date header's one-second resolution plus network delay.
    /// </summary>
    public DateTime UtcNow => DateTime.UtcNow + _serverClockOffset;

    public event EventHandler<AuthTokenChangedEventArgs>? TokenChanged;

    public event EventHandler<SessionRevokedEventArgs>? AccessRevoked;

    public void SetAuthToken(string? token)
    {
        // Setting the same token again does nothing, so TokenChanged fires only on a real change.
        if (_authToken == token)
        {
            return;
        }

        _authToken = token;
        TokenChanged?.Invoke(this, new AuthTokenChangedEventArgs(token));
    }

    public void ClearSessionAndNotifyRevoked(SessionRevokeReason reason)
    {
        _logger.LogWarning("Session ended by the backend: {Reason}", reason);
        SetAuthToken(null);
        try
        {
            // Blocks on the async clear because this method is synchronous. A failure here is
            // logged and does not stop AccessRevoked from being raised.
            _tokenStorage.ClearTokenAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear the saved session");
        }

        AccessRevoked?.Invoke(this, new SessionRevokedEventArgs(reason));
    }

    /// <summary>
    /// Trades the saved refresh token for a new pair, saves it and sets the new access token. A
    /// refresh the backend refuses for good carries its revoke reason.
    /// </summary>
    public Task<AuthRefreshExecutionResult> RefreshSessionAsync(CancellationToken cancellationToken = default) =>
        _refreshCoordinator.ExecuteAsync(async ct =>
        {
            var refreshToken = await _tokenStorage.LoadRefreshTokenAsync(ct).ConfigureAwait(false);
            // A missing refresh token is treated like a revoked one, so the handler ends the
            // session.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return new AuthRefreshExecutionResult(false, RevokeReason: SessionRevokeReason.RefreshTokenRevoked);
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, ApiEndpoints.Auth.Refresh)
            {
                Content = JsonContent.Create(new { refresh_token = refreshToken }),
            };
            // Makes SessionHandler send this request with no bearer token. As a result it skips
            // its 401/403 handling, which would otherwise call back into this refresh.
            request.Options.Set(WithoutSession, true);
            using var response = await HttpClient.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Only 401 and 403 end the session; other statuses such as 5xx fail without a
                // reason and leave the session for a later try. A terminal status with no
                // recognised code still revokes as RefreshTokenRevoked.
                var terminal = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
                return new AuthRefreshExecutionResult(false,
                    RevokeReason: terminal ? await ReadRevokeReasonAsync(response, ct).ConfigureAwait(false) ?? SessionRevokeReason.RefreshTokenRevoked : null);
            }

            var login = await response.Content.ReadFromJsonAsync<LoginResponse>(Json, ct).ConfigureAwait(false);
            // Uses AccessToken when present, else Token.
            var access = login?.AccessToken ?? login?.Token;
            if (string.IsNullOrWhiteSpace(access))
            {
                return new AuthRefreshExecutionResult(false);
            }

            // Keeps the old refresh token when the reply omits a new one, and stores the pair
            // before the new access token is set in memory.
            await _tokenStorage.SaveTokensAsync(access, login!.RefreshToken ?? refreshToken, ct).ConfigureAwait(false);
            SetAuthToken(access);
            return new AuthRefreshExecutionResult(true, access);
        }, cancellationToken);

    public void Dispose() => HttpClient.Dispose();

    /// <summary>
    /// The reason an error body gives for ending the session ("code" or "error_code"), or null.
    /// </summary>
    internal static async Task<SessionRevokeReason?> ReadRevokeReasonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // Buffering lets the body be read here and read again by whoever receives this
            // response.
            await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var root = json.RootElement;
            // "code" wins over "error_code". A non-string value, or neither property present
            // (default element, Undefined kind), gives null.
            var code = (root.TryGetProperty("code", out var c) ? c : root.TryGetProperty("error_code", out c) ? c : default)
                .ValueKind == JsonValueKind.String ? c.GetString() : null;
            // SESSION_REVOKED means a revoked device on 403 and an invalid access token otherwise.
            // Any other code gives null, as does a non-JSON body through the catch below.
            return code?.ToUpperInvariant() switch
            {
                "SESSION_REVOKED" => response.StatusCode == HttpStatusCode.Forbidden
                    ? SessionRevokeReason.DeviceRevoked
                    : SessionRevokeReason.InvalidAccessToken,
                "USER_BLOCKED" or "ACCOUNT_BLOCKED" => SessionRevokeReason.UserBlocked,
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds the bearer token, reads the server clock, refreshes on 401 and ends revoked sessions.
    /// </summary>
    private sealed class SessionHandler(ApiHttpClient owner) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests flagged WithoutSession go out with no token even when one is set.
            var sentToken = request.Options.TryGetValue(WithoutSession, out var without) && without ? null : owner._authToken;
            var response = await SendWithTokenAsync(request, sentToken, cancellationToken).ConfigureAwait(false);
            // Requests sent without a token, and every status other than 401 or 403, pass through
            // untouched.
            if (string.IsNullOrEmpty(sentToken)
                || response.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
            {
                return response;
            }

            var reason = await ReadRevokeReasonAsync(response, cancellationToken).ConfigureAwait(false);
            // A 401 without a revoke code gets one refresh attempt. A 403 without one is returned
            // as is and keeps the session.
            if (reason is null && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refreshed = await owner.RefreshSessionAsync(cancellationToken).ConfigureAwait(false);
                if (refreshed.IsSuccess)
                {
                    response.Dispose();
                    // The same request is resent with the new token after the first response is
                    // disposed; the retry's response is returned whatever its status.
                    return await SendWithTokenAsync(request, refreshed.AccessToken, cancellationToken).ConfigureAwait(false);
                }

                // A failed refresh hands on its revoke reason. That reason is null for transient
                // failures, so those return the original 401 without ending the session.
                reason = refreshed.RevokeReason;
            }

            // Ends the session only if the token is still the one this request sent. If another
            // request has already refreshed or cleared it, this stale 401/403 changes nothing.
            if (reason is { } revoked && owner._authToken == sentToken)
            {
                owner.ClearSessionAndNotifyRevoked(revoked);
            }

            return response;
        }

        private async Task<HttpResponseMessage> SendWithTokenAsync(HttpRequestMessage request, string? token, CancellationToken cancellationToken)
        {
            // Sets or clears the header on every send, since the retry reuses the request that
            // carried the old token.
            request.Headers.Authorization = string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.Headers.Date is { } date)
            {
                // Example: a Date 5 s ahead of the local clock stores an offset of +5 s, which
                // UtcNow adds.
                owner._serverClockOffset = date.UtcDateTime - DateTime.UtcNow;
            }

            return response;
        }
    }
}
