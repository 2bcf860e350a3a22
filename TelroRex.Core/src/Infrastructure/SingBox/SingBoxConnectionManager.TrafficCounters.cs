/*
 * Reads the core's running byte total from its local control API. The port and secret are copied
 * under `_stateLock`, and a semaphore then lets only one `/traffic` request run at a time. The
 * request is a GET with an optional bearer token, and one sample is parsed from the response
 * stream. Only cumulative samples yield a value. Any other outcome, including exceptions and
 * cancellation, returns null.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Security.AccessControl;
using System.Security.Principal;
using TelroRex.Core.Application;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Infrastructure.SingBox
{
    public sealed partial class SingBoxConnectionManager : IVpnConnectionManager, IDisposable
    {
        /// <summary>
        /// Returns total bytes from the core's /traffic endpoint, or null when no control port is
        /// set or the sample carries per-second rates rather than running totals.
        /// </summary>
        private async Task<long?> ReadClashTrafficCountersAsync(CancellationToken cancellationToken)
        {
            // Port and secret are copied together under the lock so the request uses one matching
            // pair. The lock is released before any await.
            int? controlPort;
            string? controlSecret;
            lock (_stateLock)
            {
                if (_clashApiPort == null)
                    return null;

                controlPort = _clashApiPort.Value;
                controlSecret = _clashApiSecret;
            }

            try
            {
                // The wait sits outside the inner try, so `Release` only runs after a successful
                // acquire. A cancelled wait goes straight to the outer catch.
                await _clashTrafficStreamLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    string endpointUrl = $"http://127.0.0.1:{controlPort}/traffic";
                    using HttpRequestMessage request = new(HttpMethod.Get, endpointUrl);
                    if (controlSecret != null)
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", controlSecret);

                    using HttpResponseMessage response = await _clashTrafficHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    // An error status such as 401 for a wrong secret yields null instead of an
                    // exception.
                    if (!response.IsSuccessStatusCode)
                        return null;

                    // Headers-only completion keeps the body as an open stream to read a sample
                    // from. The `using` declarations dispose the stream, response and request when
                    // the method leaves.
                    await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    ClashTrafficStreamSample? sample = await ReadClashTrafficStreamSampleAsync(stream, cancellationToken).ConfigureAwait(false);

                    // Total is Up plus Down, e.g. 1200 + 3400 = 4600; a rate sample is no total.
                    return sample is not { IsCumulativeTotals: true } ? null : sample.Value.Up + sample.Value.Down;
                }
                finally
                {
                    _clashTrafficStreamLock.Release();
                }
            }
            catch
            {
                // Every failure, including `OperationCanceledException`, becomes null, so callers
                // see no reading instead of an error.
                return null;
            }
        }
    }
}
