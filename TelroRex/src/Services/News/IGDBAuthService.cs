/*
 * Obtains and caches a Twitch OAuth client-credentials token for IGDB. GetTokenAsync returns the
 * cached token until five minutes before expiry. Otherwise it refreshes the token while holding a
 * one-slot semaphore, rechecking first so that concurrent callers trigger a single request.
 * _accessToken and _expiresAt are written only by RefreshTokenAsync, which runs only inside that
 * lock.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace TelroRex.Services.News;

public sealed class IGDBAuthService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string? _clientId;
    private readonly string? _clientSecret;
    private readonly SemaphoreSlim _lock = new(1, 1);
    
    private string? _accessToken;
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    public IGDBAuthService(IHttpClientFactory httpClientFactory, string? clientId, string? clientSecret)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _clientId = clientId;
        _clientSecret = clientSecret;
    }

    public async Task<string?> GetTokenAsync(CancellationToken ct)
    {
        // Without both credentials no request is made and callers get null.
        if (string.IsNullOrEmpty(_clientId) || string.IsNullOrEmpty(_clientSecret))
            return null;

        // The five-minute shift is evaluated only once a token is stored, so by then _expiresAt is
        // no longer MinValue.
        if (!string.IsNullOrEmpty(_accessToken) && DateTimeOffset.UtcNow < _expiresAt.AddMinutes(-5))
            return _accessToken;

        // A cancelled wait throws before the try block, so Release is never called for a slot that
        // was not taken.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Double check inside lock
            if (!string.IsNullOrEmpty(_accessToken) && DateTimeOffset.UtcNow < _expiresAt.AddMinutes(-5))
                return _accessToken;

            return await RefreshTokenAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<string?> RefreshTokenAsync(CancellationToken ct)
    {
        try
        {
            using var client = _httpClientFactory.CreateClient(NewsHttpDownloader.ClientName);
            var url = $"https://id.twitch.tv/oauth2/token?client_id={_clientId}&client_secret={_clientSecret}&grant_type=client_credentials";
            
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            
            using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
            
            if (doc.RootElement.TryGetProperty("access_token", out var tokenElem))
            {
                var token = tokenElem.GetString();
                // A missing expires_in defaults to 3600 seconds, so with the five-minute margin
                // the token is reused for about 55 minutes.
                var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var expiresElem) ? expiresElem.GetInt32() : 3600;
                
                _accessToken = token;
                _expiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
                return token;
            }
        }
        catch 
        {
            // Ignore error, return null token
        }
        // Reached when the response lacks access_token or anything throws, including a non-success
        // status or cancellation; nothing is cached, so the next call retries.
        return null;
    }
}
