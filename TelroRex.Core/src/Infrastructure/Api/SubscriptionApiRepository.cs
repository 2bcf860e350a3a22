/*
 * Queries the current user's subscription over an authenticated HTTP client and sorts each
 * response into a result, a revoked session or a transient failure. GetSubscriptionDetailsAsync
 * makes the request and classifies the outcome. HasActiveSubscriptionAsync builds on it and checks
 * the returned end date against server time. A forbidden response has its body parsed for an error
 * code that picks the revoke reason. The client must already carry an auth token, or nothing is
 * sent.
 */
using System.Net;
using System.Net.Http.Json;
using TelroRex.Core.Application;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.UseCases;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Infrastructure.Api;

/// <summary>
/// API repository for subscription-related operations.
/// </summary>
public sealed class SubscriptionApiRepository : ISubscriptionApiRepository
{
    private readonly ApiHttpClient _api;
    /// <summary>
    /// Used instead of the local clock, so the active check compares end dates against server time.
    /// </summary>
    private readonly IServerTimeProvider _serverTimeProvider;
    private readonly ILogger<SubscriptionApiRepository> _logger;

    public SubscriptionApiRepository(
        ApiHttpClient api,
        IServerTimeProvider serverTimeProvider,
        ILogger<SubscriptionApiRepository> logger)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _serverTimeProvider = serverTimeProvider ?? throw new ArgumentNullException(nameof(serverTimeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Checks if the current user has an active subscription by calling /me/subscription
    /// and validating EndDate server-side.
    /// </summary>
    public async Task<bool> HasActiveSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        // Any exception from the details call propagates unchanged; only a 402 gives null here,
        // which then counts as inactive.
        var subscription = await GetSubscriptionDetailsAsync(cancellationToken).ConfigureAwait(false);

        // Subscription is active if:
        // 1. Status is "active" AND
        // 2. EndDate is in the future
        var hasActive = subscription?.Status == "active" && subscription.EndDate > _serverTimeProvider.UtcNow;

        _logger.LogInformation("Subscription status: {HasActive}", hasActive);
        return hasActive;
    }

    /// <summary>
    /// Gets full subscription details.
    /// </summary>
    public async Task<SubscriptionStatusResponse?> GetSubscriptionDetailsAsync(CancellationToken cancellationToken = default)
    {
        // Runs before the try block, so a missing token throws InvalidOperationException without
        // being logged as a fetch failure.
        EnsureAuthenticated();

        _logger.LogInformation("Getting subscription details");

        try
        {
            using var response = await _api.HttpClient.GetAsync(ApiEndpoints.MeApi.Subscription, cancellationToken).ConfigureAwait(false);

            // A 402 is checked first and yields null, so callers see "no subscription" rather than
            // an error.
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                _logger.LogInformation("No active subscription found");
                return null; // Not an error — user just doesn't have a subscription
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new SessionRevokedException(SessionRevokeReason.InvalidAccessToken);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // The body is read before throwing, so the revoke reason can reflect the server's
                // error code.
                var revokeReason = await GetForbiddenRevokeReasonAsync(response, cancellationToken)
                    .ConfigureAwait(false);
                throw new SessionRevokedException(revokeReason);
            }

            var statusCode = (int)response.StatusCode;
            // Server errors become transient here, before EnsureSuccessStatusCode, so only other
            // non-success codes (for example 404) reach the HttpRequestException path.
            if (statusCode is >= 500 and < 600)
            {
                throw new SubscriptionTransientException($"Subscription endpoint returned transient status code {statusCode}");
            }

            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<SubscriptionStatusResponse>(cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation("Subscription details retrieved: Plan={PlanName}, Days={Days}",
                result?.PlanName, result?.RemainingDays);

            return result;
        }
        catch (SubscriptionTransientException)
        {
            throw;
        }
        catch (SessionRevokedException)
        {
            throw;
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new SubscriptionTransientException("Subscription request timed out", ex);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null or >= HttpStatusCode.InternalServerError)
        {
            throw new SubscriptionTransientException("Subscription request failed due to transient transport/server error", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get subscription details");
            throw;
        }
    }

    private void EnsureAuthenticated()
    {
        // A whitespace-only token counts as missing.
        if (string.IsNullOrWhiteSpace(_api.AuthToken))
        {
            throw new InvalidOperationException("Not authenticated. Call SetAuthToken first.");
        }
    }

    private static async Task<SessionRevokeReason> GetForbiddenRevokeReasonAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var body = response.Content is null
            ? null
            : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(body))
        {
            return SessionRevokeReason.UnknownAuthFailure;
        }

        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(body);
            var root = json.RootElement;
            // The first non-blank value wins, in this order: root "code", root "error_code", then
            // "code" and "error_code" inside an "error" object; for example
            // {"error":{"code":"session_revoked"}} maps to DeviceRevoked, since the comparisons
            // ignore case.
            var errorCode = TryGetString(root, "code")
                            ?? TryGetString(root, "error_code")
                            ?? (root.TryGetProperty("error", out var error)
                                ? TryGetString(error, "code") ?? TryGetString(error, "error_code")
                                : null);

            if (string.Equals(errorCode, "USER_BLOCKED", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(errorCode, "ACCOUNT_BLOCKED", StringComparison.OrdinalIgnoreCase))
            {
                return SessionRevokeReason.UserBlocked;
            }

            if (string.Equals(errorCode, "SESSION_REVOKED", StringComparison.OrdinalIgnoreCase))
            {
                return SessionRevokeReason.DeviceRevoked;
            }
        }
        catch
        {
            // Ignore malformed/non-JSON payloads and fall back to unknown reason.
        }

        return SessionRevokeReason.UnknownAuthFailure;
    }

    private static string? TryGetString(System.Text.Json.JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        var value = property.GetString();
        // Blank values become null so the ?? chain in GetForbiddenRevokeReasonAsync moves on to
        // the next candidate property.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
