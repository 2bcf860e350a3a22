using TelroRex.Core.Application.DTOs;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Devices signed in to the account.
/// </summary>
public interface IDeviceManagementRepository
{
    Task<IReadOnlyList<UserDeviceDto>> ListDevicesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Signs the device out of the account.
    /// </summary>
    Task RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken = default);
}
