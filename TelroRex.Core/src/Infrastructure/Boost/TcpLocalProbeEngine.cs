using System.Diagnostics;
using System.Net.Sockets;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Infrastructure.Boost;

/// <summary>
/// <see cref="ILocalProbeEngine"/> over plain TCP connects: a few connects to each server's
/// endpoint give its latency, jitter and loss as seen from this machine.
/// </summary>
public sealed class TcpLocalProbeEngine : ILocalProbeEngine
{
    private const int Attempts = 3;
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(2);

    public async Task<IReadOnlyList<BoostMeasurementItemDto>> ProbeAsync(
        IReadOnlyList<VpnServerEntity> servers,
        CancellationToken cancellationToken = default)
    {
        return await Task.WhenAll(servers.Select(server => ProbeServerAsync(server, cancellationToken))).ConfigureAwait(false);
    }

    private static async Task<BoostMeasurementItemDto> ProbeServerAsync(VpnServerEntity server, CancellationToken cancellationToken)
    {
        var samples = new List<double>();
        for (var i = 0; i < Attempts; i++)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(AttemptTimeout);
            using var client = new TcpClient();
            var stopwatch = Stopwatch.StartNew();
            try
            {
                await client.ConnectAsync(server.Endpoint, server.Port, timeoutCts.Token).ConfigureAwait(false);
                samples.Add(stopwatch.Elapsed.TotalMilliseconds);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        // Jitter is the mean difference between consecutive samples; an unreachable server is
        // 100 % loss with no latency.
        return new BoostMeasurementItemDto
        {
            ServerId = server.Id,
            LatencyMs = samples.Count > 0 ? samples.Average() : 0,
            JitterMs = samples.Count > 1 ? samples.Zip(samples.Skip(1), (a, b) => Math.Abs(b - a)).Average() : 0,
            LossPct = 100.0 * (Attempts - samples.Count) / Attempts,
        };
    }
}
