/*
 * Fetches the server inventory endpoint, giving each attempt a nine-second timeout and retrying
 * once, after a 350 ms pause, on a network error or timeout.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Core.Infrastructure.Api;

internal static class ServerInventoryRequest
{
    internal static async Task<HttpResponseMessage> SendAsync(HttpClient client, CancellationToken token)
    {
        Exception? lastError = null;

        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source cancels on the caller's token or after nine seconds, so a timeout
            // arrives as TaskCanceledException with the caller's token uncancelled.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(9));

            try
            {
                return await client.GetAsync(ApiEndpoints.MeApi.Servers, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (attempt == 0)
            {
                lastError = ex;
                await Task.Delay(TimeSpan.FromMilliseconds(350), token).ConfigureAwait(false);
            }
            catch (TaskCanceledException ex) when (attempt == 0 && !token.IsCancellationRequested)
            {
                // A caller cancellation is not retried; second-attempt failures propagate
                // directly.
                lastError = ex;
                await Task.Delay(TimeSpan.FromMilliseconds(350), token).ConfigureAwait(false);
            }
        }

        throw lastError ?? new InvalidOperationException("Server inventory request failed.");
    }
}
