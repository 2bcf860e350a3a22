namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Stable installation device identifier for device registration.
/// </summary>
public interface IDeviceIdProvider
{
    /// <summary>
    /// Meant to stay the same across calls for one installation.
    /// </summary>
    string DeviceId { get; }
}
