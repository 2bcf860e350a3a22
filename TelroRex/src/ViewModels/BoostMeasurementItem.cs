/*
 * Holds one server's latency, jitter and loss-percentage readings, fixed after initialization.
 */
namespace TelroRex.ViewModels;

public sealed class BoostMeasurementItem
{
    public string ServerId { get; init; } = string.Empty;
    public double LatencyMs { get; init; }
    public double JitterMs { get; init; }
    public double LossPct { get; init; }
}
