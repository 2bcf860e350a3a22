/*
 * Tears down a sing-box VPN session and reads live traffic rates from sing-box's Clash-style HTTP
 * API on loopback. Disconnecting moves the state to Disconnecting, resets the session's health and
 * failure tracking under _stateLock, and cancels the monitor tasks. It then restores the system
 * proxy, stops the sing-box process and disables the TUN interface, and only after that reports
 * Disconnected and drops the API port and secret. Traffic sampling runs under a semaphore and
 * makes up to three attempts against /traffic. If every attempt fails it returns zero rates rather
 * than throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Infrastructure.Windows;

namespace TelroRex.Core.Infrastructure.SingBox;

/// <summary>
/// sing-box implementation of <see cref="IVpnConnectionManager"/>.
/// </summary>
public sealed partial class SingBoxConnectionManager : IVpnConnectionManager, IDisposable
{
    /// <summary>
    /// When cancelMonitor is false, the monitor and health token sources are only detached from
    /// their fields, not cancelled or disposed, so whoever already holds them keeps them. The
    /// caller's token reaches only the process stop; the TUN teardown ignores it.
    /// </summary>
    private async Task DisconnectInternalAsync(bool cancelMonitor, CancellationToken cancellationToken)
    {
        lock (_stateLock)
        {
            if (_disposed || _state == VpnConnectionState.Disconnected)
            {
                return;
            }
        }

        _logger.LogInformation("Disconnecting from VPN");
        ChangeState(VpnConnectionState.Disconnecting, null, null);

        CancellationTokenSource? monitorCts = null;
        CancellationTokenSource? tunnelHealthCts = null;
        // The token sources are captured and all per-session health counters are reset in one
        // lock, so readers see either the old session or a clean slate. Cancellation happens after
        // the lock is released.
        lock (_stateLock)
        {
            if (cancelMonitor)
            {
                monitorCts = _singBoxMonitorCts;
                tunnelHealthCts = _tunnelHealthCts;
            }

            _singBoxMonitorCts = null;
            _tunnelHealthCts = null;
            _tunTransportActive = false;
            _mixedProxyHealthActive = false;
            _mixedProxyDialFailureCount = 0;
            _tunnelOutboundFailureBurstCount = 0;
            _lastTunnelOutboundFailureLineUtc = DateTime.MinValue;
            // The auto-disconnect flag is reset atomically to 0, disarming it for the next
            // session.
            Interlocked.Exchange(ref _tunnelOutboundAutoDisconnectArmed, 0);
            _lastMixedProxyDialFailureUtc = DateTime.MinValue;
        }

        if (monitorCts != null)
        {
            await monitorCts.CancelAsync().ConfigureAwait(false);
            monitorCts.Dispose();
        }

        if (tunnelHealthCts != null)
        {
            await tunnelHealthCts.CancelAsync().ConfigureAwait(false);
            tunnelHealthCts.Dispose();
        }

        // The nested try/finally means a failed proxy restore is only logged, and the emergency
        // session record is cleared either way.
        try
        {
            try
            {
                if (_previousProxyState != null)
                {
                    WindowsSystemProxy.RestoreState(_previousProxyState);
                    _logger.LogInformation("System proxy restored to pre-connection state");
                }

                // This line is only reached when the restore did not throw. After a failed
                // restore, the saved proxy state stays set.
                _previousProxyState = null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not restore system proxy");
            }
        }
        finally
        {
            ValreDorEmergencySessionPersistence.Clear();
        }

        // The interface name is taken and cleared before the process stops, so the interface is
        // disabled only after sing-box has exited, in the finally below.
        string? tunInterfaceName;
        lock (_stateLock)
        {
            tunInterfaceName = _currentTunInterfaceName;
            _currentTunInterfaceName = null;
        }

        try
        {
            try
            {
                // If stopping throws, the server, options and protocol fields below are not
                // cleared. The error is logged and teardown continues in finally.
                await StopSingBoxProcessAsync(cancellationToken).ConfigureAwait(false);

                lock (_stateLock)
                {
                    _currentServer = null;
                    _currentConnectionOptions = null;
                    _currentOutboundProtocol = null;
                    _minimalVpnDiagnosticSession = false;
                    _lastMixedProxyTransportSuccessUtc = DateTime.MinValue;
                }

                _logger.LogInformation("Disconnected from VPN");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during disconnect");
            }
        }
        finally
        {
            // This runs even when stopping failed. CancellationToken.None keeps a cancelled caller
            // from skipping the interface teardown.
            if (!string.IsNullOrWhiteSpace(tunInterfaceName))
            {
                await TryDisableTunInterfaceAfterProcessExitAsync(tunInterfaceName, CancellationToken.None).ConfigureAwait(false);
            }

            TryDeleteConfig();
            // Disconnected is reported before the Clash API port, secret and traffic baseline are
            // cleared.
            ChangeState(VpnConnectionState.Disconnected, null, null);

            lock (_stateLock)
            {
                _clashApiPort = null;
                _clashApiSecret = null;
                _mixedInboundPort = null;
                // A value of -1 means no sing-box process has a traffic baseline.
                _clashTrafficBaselineSingBoxPid = -1;
            }

            ResetClashTrafficTotalsBaseline();
            DisposeKeepaliveHttpClients();
        }
    }

    /// <summary>
    /// BytesSent and BytesReceived carry rates in bytes per second, not byte counts. The totals are
    /// -1 unless the API sample was cumulative.
    /// </summary>
    private async Task<ConnectionStatistics> GetClashTrafficStatisticsAsync(
        Process singBoxProc,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        string? serverName = _currentServer?.Name;
        DateTime connectedAt = _connectionStartTime;
        Exception? lastError = null;

        // Each attempt makes its own request and reads only the first parsable sample from the
        // streaming endpoint.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // The semaphore serialises stream reads and baseline updates, so two callers
                // cannot advance the cumulative baseline at once.
                await _clashTrafficStreamLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    EnsureClashTrafficBaselineForProcess(singBoxProc);
                    // The code uses port 9090 when no API port has been recorded for the session.
                    int port = _clashApiPort ?? 9090;
                    using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/traffic");
                    string? secret = _clashApiSecret;
                    if (secret != null)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
                    }

                    using HttpResponseMessage response = await _clashTrafficHttpClient
                        .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                        .ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    // ResponseHeadersRead returns as soon as headers arrive, so the never-ending
                    // /traffic stream is read incrementally rather than buffered.
                    await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    ClashTrafficStreamSample? sample = await ReadClashTrafficStreamSampleAsync(stream, cancellationToken).ConfigureAwait(false);
                    // With no sample, the code waits 120 ms unless this was the last attempt, then
                    // retries. The continue still passes through finally, so the semaphore is
                    // released.
                    if (sample is not { } traffic)
                    {
                        lastError = new InvalidOperationException("Clash /traffic returned no parsable traffic sample.");
                        if (attempt < 2)
                        {
                            await Task.Delay(120, cancellationToken).ConfigureAwait(false);
                        }

                        continue;
                    }

                    long sentBps;
                    long receivedBps;
                    long totalSent = -1L;
                    long totalReceived = -1L;
                    // Non-cumulative samples are already per-second rates, clamped at zero.
                    // Cumulative ones are turned into rates against the stored baseline, and the
                    // raw totals are kept as well.
                    if (!traffic.IsCumulativeTotals)
                    {
                        sentBps = Math.Max(0L, traffic.Up);
                        receivedBps = Math.Max(0L, traffic.Down);
                    }
                    else
                    {
                        (sentBps, receivedBps) = ConvertClashCumulativeTotalsToBps(traffic.Up, traffic.Down);
                        totalSent = Math.Max(0L, traffic.Up);
                        totalReceived = Math.Max(0L, traffic.Down);
                    }

                    return new ConnectionStatistics
                    {
                        BytesSent = sentBps,
                        BytesReceived = receivedBps,
                        TotalBytesSent = totalSent,
                        TotalBytesReceived = totalReceived,
                        Duration = duration,
                        ServerName = serverName,
                        ConnectedAt = connectedAt
                    };
                }
                finally
                {
                    _clashTrafficStreamLock.Release();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a cancelled semaphore wait, is recorded and retried. If
                // the token is already cancelled, the following delay throws out of the method,
                // except after the third attempt, which skips the delay and returns zeros.
                lastError = ex;
                if (attempt < 2)
                {
                    _logger.LogDebug(ex, "Clash /traffic attempt {Attempt}/3 failed", attempt + 1);
                    await Task.Delay(RecentSingBoxLinesLimit, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        if (lastError != null)
        {
            _logger.LogDebug(lastError, "Clash /traffic failed after 3 attempts; showing zero rates");
        }

        // Zero rates let the display keep going. TotalBytesSent and TotalBytesReceived are not set
        // here, so they hold whatever default ConnectionStatistics gives them.
        return new ConnectionStatistics
        {
            BytesSent = 0L,
            BytesReceived = 0L,
            Duration = duration,
            ServerName = serverName,
            ConnectedAt = connectedAt
        };
    }
}
