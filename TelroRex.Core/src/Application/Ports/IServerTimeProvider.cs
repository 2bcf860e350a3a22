namespace TelroRex.Core.Application.Ports;

/// <summary>
/// The backend's clock, so plan expiry is judged by server time rather than the local clock.
/// </summary>
public interface IServerTimeProvider
{
    DateTime UtcNow { get; }
}
