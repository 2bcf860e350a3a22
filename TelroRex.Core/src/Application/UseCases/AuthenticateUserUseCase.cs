/*
 * The code and Google paths end in StartSessionAsync. It saves the token pair only when rememberMe
 * is set, and it always puts the access token on the shared ApiHttpClient, which holds the
 * in-memory session every call uses. RestoreSessionAsync and LogoutAsync work on the pair kept in
 * ISecureTokenStorage. Error replies are turned into messages by ErrorMessageAsync, and both
 * verify paths share VerifyAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Infrastructure.Api;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Sign-in by e-mail code, Telegram code or Google (browser + poll), the saved session (restored at
/// start, refreshed) and logout (revoked on the backend, cleared here).
/// </summary>
public sealed class AuthenticateUserUseCase
{
    private readonly ApiHttpClient _api;
    private readonly ISecureTokenStorage _tokenStorage;
    private readonly ILogger<AuthenticateUserUseCase> _logger;

    public AuthenticateUserUseCase(ApiHttpClient api, ISecureTokenStorage tokenStorage, ILogger<AuthenticateUserUseCase> logger)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _tokenStorage = tokenStorage ?? throw new ArgumentNullException(nameof(tokenStorage));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The address is trimmed but the language is sent unchanged. A success reply may carry a
    /// resend cooldown.
    /// </summary>
    public Task<SendCodeResult> SendCodeAsync(string email, string language, CancellationToken cancellationToken = default) =>
        SendCodeCoreAsync(ApiEndpoints.Auth.SendCode, new { email = email.Trim(), lang = language }, cancellationToken);

    public Task<SendCodeResult> SendTelegramCodeAsync(string phoneE164, string language, CancellationToken cancellationToken = default) =>
        SendCodeCoreAsync(ApiEndpoints.Auth.TelegramStart, new { phone = phoneE164.Trim(), lang = language }, cancellationToken);

    /// <summary>
    /// Sends this machine's name, OS description and DeviceClass with the code. rememberMe goes
    /// both to the backend and to StartSessionAsync.
    /// </summary>
    public Task<AuthResult> ExecuteAsync(string email, string code, bool rememberMe, CancellationToken cancellationToken = default) =>
        VerifyAsync(ApiEndpoints.Auth.VerifyCode, new { email = email.Trim(), code = code.Trim(), remember_me = rememberMe, device_name = Environment.MachineName, os_name = RuntimeInformation.OSDescription, device_class = DeviceClass }, rememberMe, cancellationToken);

    public Task<AuthResult> ExecuteTelegramAsync(string phoneE164, string code, bool rememberMe, CancellationToken cancellationToken = default) =>
        VerifyAsync(ApiEndpoints.Auth.TelegramVerify, new { phone = phoneE164.Trim(), code = code.Trim(), remember_me = rememberMe, device_name = Environment.MachineName, os_name = RuntimeInformation.OSDescription, device_class = DeviceClass }, rememberMe, cancellationToken);

    /// <summary>
    /// Opens a Google flow: the URL the browser opens and the id to poll with.
    /// </summary>
    public async Task<GoogleSignInStartResult> StartGoogleSignInAsync(string language, CancellationToken cancellationToken = default)
    {
        using var response = await _api.HttpClient.PostAsJsonAsync(ApiEndpoints.Auth.GoogleNativeStart, new { lang = language }, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return new GoogleSignInStartResult(false, await ErrorMessageAsync(response, cancellationToken).ConfigureAwait(false));
        }

        var start = await response.Content.ReadFromJsonAsync<GoogleNativeStartResponse>(cancellationToken).ConfigureAwait(false);
        // A JSON null body still counts as started, with a null URL and flow id; a missing poll
        // interval becomes 0.
        return new GoogleSignInStartResult(true, null, start?.Url, start?.FlowId, start?.PollIntervalMs ?? 0);
    }

    /// <summary>
    /// One poll of a Google flow: pending until the browser approves it, then signed in or failed.
    /// </summary>
    public async Task<GoogleSignInPollResult> PollGoogleSignInAsync(string flowId, bool rememberMe, CancellationToken cancellationToken = default)
    {
        using var response = await _api.HttpClient.PostAsJsonAsync(ApiEndpoints.Auth.GoogleNativePoll, new { flow_id = flowId, remember_me = rememberMe, device_name = Environment.MachineName, os_name = RuntimeInformation.OSDescription, device_class = DeviceClass }, cancellationToken).ConfigureAwait(false);
        // ReadAsync turns malformed JSON into null, so a reply without a JSON body falls through
        // to the generic failure rather than throwing.
        var poll = await ReadAsync<GoogleNativePollResponse>(response, cancellationToken).ConfigureAwait(false);
        // Pending is checked before the status code, so a "pending" body counts as pending even on
        // a non-success status.
        if (string.Equals(poll?.Status, "pending", StringComparison.OrdinalIgnoreCase))
        {
            return new GoogleSignInPollResult(true, false, null);
        }

        // Success needs a 2xx status, status "success" and a non-blank access token. A missing
        // refresh token is passed on as null.
        if (response.IsSuccessStatusCode && string.Equals(poll?.Status, "success", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(poll.AccessToken))
        {
            await StartSessionAsync(poll.AccessToken, poll.RefreshToken, rememberMe, cancellationToken).ConfigureAwait(false);
            return new GoogleSignInPollResult(false, true, null);
        }

        // Anything else is a failure. An error code in the reply is shown, e.g. code "denied"
        // gives "Google sign-in failed (denied)."
        return new GoogleSignInPollResult(false, false, poll?.ErrorCode is { } code
            ? $"Google sign-in failed ({code})."
            : "Google sign-in failed. Please try again.");
    }

    /// <summary>
    /// Signs in with the saved session: its refresh token is traded for a new pair. A session the
    /// backend has ended is logged out; an unreachable backend keeps the saved access token.
    /// </summary>
    public async Task<AuthResult> RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        // With nothing saved, the restore fails with no message.
        if (!await _tokenStorage.HasSavedTokenAsync(cancellationToken).ConfigureAwait(false))
        {
            return AuthResult.Failure(null);
        }

        // An access token without a refresh token can't be renewed, so the leftovers are revoked
        // and cleared before asking for a new sign-in.
        if (string.IsNullOrWhiteSpace(await _tokenStorage.LoadRefreshTokenAsync(cancellationToken).ConfigureAwait(false)))
        {
            await LogoutAsync(LogoutReasons.RestoreMissingRefreshToken, cancellationToken).ConfigureAwait(false);
            return AuthResult.Failure("Saved session has expired. Please sign in again.");
        }

        try
        {
            // On success this returns at once, without loading or setting a token here.
            var refreshed = await _api.RefreshSessionAsync(cancellationToken).ConfigureAwait(false);
            if (refreshed.IsSuccess)
            {
                return AuthResult.Success();
            }

            // A failed refresh with no revoke reason is not terminal. Like a network error, it
            // falls through to the saved access token below.
            if (refreshed.RevokeReason is { } reason)
            {
                // DeviceRevoked, UserBlocked and UnknownAuthFailure map to the 403 reasons; any
                // other revoke reason is logged as terminal 401.
                await LogoutAsync(reason switch
                {
                    SessionRevokeReason.DeviceRevoked => LogoutReasons.RestoreTerminal403Revoke,
                    SessionRevokeReason.UserBlocked or SessionRevokeReason.UnknownAuthFailure => LogoutReasons.RestoreTerminal403Unknown,
                    _ => LogoutReasons.RestoreTerminal401,
                }, cancellationToken).ConfigureAwait(false);
                return AuthResult.Failure("Saved session has ended. Please sign in again.");
            }
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException counts as the backend being unreachable; other exceptions,
            // cancellation included, propagate.
            _logger.LogWarning(ex, "Backend unreachable while restoring the session; keeping the saved token");
        }

        // The saved access token is put back on the client, and the restore succeeds only if that
        // token is non-blank.
        var saved = await _tokenStorage.LoadTokenAsync(cancellationToken).ConfigureAwait(false);
        _api.SetAuthToken(saved);
        return string.IsNullOrWhiteSpace(saved) ? AuthResult.Failure(null) : AuthResult.Success();
    }

    /// <summary>
    /// Revokes the session on the backend (best effort) and clears it here. The reason is one of
    /// <see cref="LogoutReasons"/> or a caller's own.
    /// </summary>
    public async Task LogoutAsync(string reason, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Logout: {Reason}", reason);
        try
        {
            // The revoke is tried when either token exists and sends the refresh token, possibly
            // null; the reply's status is ignored.
            var refreshToken = await _tokenStorage.LoadRefreshTokenAsync(cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(_api.AuthToken) || !string.IsNullOrWhiteSpace(refreshToken))
            {
                using var response = await _api.HttpClient.PostAsJsonAsync(ApiEndpoints.Auth.Revoke, new { refresh_token = refreshToken }, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (HttpRequestException ex)
        {
            // Only network errors are swallowed. Any other exception propagates and leaves the
            // local session in place.
            _logger.LogWarning(ex, "Session revoke failed; clearing it locally");
        }

        // The local session is cleared whatever the backend answered: first the in-memory token,
        // then storage.
        _api.SetAuthToken(null);
        await _tokenStorage.ClearTokenAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any OS that is neither Windows nor macOS reports "linux".
    /// </summary>
    private static string DeviceClass =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    private async Task<SendCodeResult> SendCodeCoreAsync(string route, object body, CancellationToken cancellationToken)
    {
        using var response = await _api.HttpClient.PostAsJsonAsync(route, body, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return new SendCodeResult(false, await ErrorMessageAsync(response, cancellationToken).ConfigureAwait(false), 0);
        }

        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        // A missing or non-integer "resend_cooldown_seconds" gives a cooldown of 0.
        var cooldown = json.RootElement.TryGetProperty("resend_cooldown_seconds", out var c) && c.TryGetInt32(out var s) ? s : 0;
        return new SendCodeResult(true, null, cooldown);
    }

    private async Task<AuthResult> VerifyAsync(string route, object body, bool rememberMe, CancellationToken cancellationToken)
    {
        using var response = await _api.HttpClient.PostAsJsonAsync(route, body, cancellationToken).ConfigureAwait(false);
        try
        {
            if (!response.IsSuccessStatusCode)
            {
                var message = await ErrorMessageAsync(response, cancellationToken).ConfigureAwait(false);
                // Two-factor is detected by "TWO_FACTOR" anywhere in the code or message text,
                // matched case-insensitively.
                if (message.Contains("TWO_FACTOR", StringComparison.OrdinalIgnoreCase))
                {
                    // Caught below and turned into a result with RequiresTwoFactorAuth set and no
                    // message.
                    throw new TwoFactorRequiredException();
                }

                // A 400 or 401 gives the invalid-code message. Any other status shows the backend
                // text, e.g. code "LIMIT" with message "Slow down" gives "LIMIT: Slow down".
                return AuthResult.Failure(response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                    ? "Invalid or expired code. Please try again."
                    : message);
            }

            var login = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken).ConfigureAwait(false);
            // AccessToken is preferred, and Token is used when it is missing.
            var access = login?.AccessToken ?? login?.Token;
            if (string.IsNullOrWhiteSpace(access))
            {
                return AuthResult.Failure("Sign-in reply carried no token.");
            }

            // login is non-null here because the non-blank access token came from it.
            await StartSessionAsync(access, login!.RefreshToken, rememberMe, cancellationToken).ConfigureAwait(false);
            return AuthResult.Success();
        }
        catch (TwoFactorRequiredException)
        {
            return new AuthResult(false, null, RequiresTwoFactorAuth: true);
        }
    }

    private async Task StartSessionAsync(string accessToken, string? refreshToken, bool rememberMe, CancellationToken cancellationToken)
    {
        // Without rememberMe, any previously saved pair is wiped, so a later restore finds nothing
        // while this session lives only in memory.
        if (rememberMe)
        {
            await _tokenStorage.SaveTokensAsync(accessToken, refreshToken, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _tokenStorage.ClearTokenAsync(cancellationToken).ConfigureAwait(false);
        }

        _api.SetAuthToken(accessToken);
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken) where T : class
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Only malformed JSON becomes null; other errors, such as cancellation, still throw.
            return null;
        }
    }

    /// <summary>
    /// The error body's "message" (or "code"), else the status.
    /// </summary>
    private static async Task<string> ErrorMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var root = json.RootElement;
            // GetString throws InvalidOperationException when the field is not a string. That
            // error and an unparsable body, e.g. an HTML 502 page, fall back to "502 Bad Gateway".
            var code = root.TryGetProperty("code", out var c) ? c.GetString() : null;
            var message = root.TryGetProperty("message", out var m) ? m.GetString() : null;
            // Blank parts are dropped: both fields give "code: message", one gives just that one,
            // and neither gives an empty string rather than the status.
            return string.Join(": ", new[] { code, message }.Where(v => !string.IsNullOrWhiteSpace(v)));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }
    }
}

/// <summary>
/// ResendCooldownSeconds is 0 on failure or when the reply omits it.
/// </summary>
public sealed record SendCodeResult(bool IsSuccess, string? ErrorMessage, int ResendCooldownSeconds);

/// <summary>
/// RequiresTwoFactorAuth is set only on a failure that has no message.
/// </summary>
public sealed record AuthResult(bool IsSuccess, string? ErrorMessage, bool RequiresTwoFactorAuth = false)
{
    public static AuthResult Success() => new(true, null);

    public static AuthResult Failure(string? errorMessage) => new(false, errorMessage);
}

public sealed record GoogleSignInStartResult(bool IsSuccess, string? ErrorMessage, string? Url = null, string? FlowId = null, int PollIntervalMs = 0);

/// <summary>
/// Describes one of three states: still pending, signed in, or failed with ErrorMessage set.
/// </summary>
public sealed record GoogleSignInPollResult(bool IsPending, bool IsSuccess, string? ErrorMessage);
