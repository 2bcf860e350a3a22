namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Traffic of the current connection: BytesSent / BytesReceived are per-second rates, the
/// totals count since connect.
/// </summary>
public sealed record ConnectionStatistics
{
    public long BytesSent { get; init; }
    public long BytesReceived { get; init; }
    public long TotalBytesSent { get; init; }
    public long TotalBytesReceived { get; init; }
    public TimeSpan Duration { get; init; }
    public string? ServerName { get; init; }
    public DateTime ConnectedAt { get; init; }
}
