/*
 * Lists the devices registered for the user and lets the user revoke any device except the current
 * one. Both commands call the device management repository and share IsDevicesLoading and
 * DevicesError. Each revoke is followed by a fresh list request, so Devices shows the server's
 * state rather than a local edit. HasNoDevices is derived from the loading flag and the list, and
 * both of their setters raise its change.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Application.Ports;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels.Settings;

/// <summary>
/// Connected devices tab: list/refresh/revoke devices registered for the user.
/// </summary>
public sealed class DevicesViewModel : ViewModelBase
{
    private readonly IDeviceManagementRepository _deviceManagement;
    private readonly ILogger<DevicesViewModel> _logger;

    private bool _isDevicesLoading;
    private string? _devicesError;
    /// <summary>
    /// Starts as an empty array rather than null, so bindings and HasNoDevices have a list to read
    /// before the first load.
    /// </summary>
    private IReadOnlyList<UserDeviceDto> _devices = Array.Empty<UserDeviceDto>();

    public DevicesViewModel(
        IDeviceManagementRepository deviceManagement,
        ILogger<DevicesViewModel> logger)
    {
        _deviceManagement = deviceManagement ?? throw new ArgumentNullException(nameof(deviceManagement));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        LoadDevicesCommand = new AsyncRelayCommand(ExecuteLoadDevicesAsync);
        RevokeDeviceCommand = new AsyncRelayCommand<UserDeviceDto?>(ExecuteRevokeDeviceAsync);
    }

    public IAsyncRelayCommand LoadDevicesCommand { get; }
    public IAsyncRelayCommand<UserDeviceDto?> RevokeDeviceCommand { get; }

    public bool IsDevicesLoading
    {
        get => _isDevicesLoading;
        private set
        {
            // HasNoDevices depends on this flag, so its change is raised whenever loading starts
            // or ends.
            if (Set(ref _isDevicesLoading, value))
            {
                OnPropertyChanged(nameof(HasNoDevices));
            }
        }
    }

    public string? DevicesError
    {
        get => _devicesError;
        private set => Set(ref _devicesError, value);
    }

    public IReadOnlyList<UserDeviceDto> Devices
    {
        get => _devices;
        private set
        {
            if (Set(ref _devices, value))
            {
                OnPropertyChanged(nameof(HasNoDevices));
            }
        }
    }

    /// <summary>
    /// False while a request runs, so an empty-state message does not appear mid-load. Once loading
    /// ends with zero devices, it becomes true.
    /// </summary>
    public bool HasNoDevices => !_isDevicesLoading && (_devices == null || _devices.Count == 0);

    private async Task ExecuteLoadDevicesAsync()
    {
        try
        {
            IsDevicesLoading = true;
            DevicesError = null;
            // On failure, Devices keeps the previous list and only DevicesError changes.
            Devices = await _deviceManagement.ListDevicesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load devices");
            DevicesError = "Failed to load devices: " + ex.Message;
        }
        finally
        {
            IsDevicesLoading = false;
        }
    }

    private async Task ExecuteRevokeDeviceAsync(UserDeviceDto? device)
    {
        // A null item, a blank id or the current device is ignored without showing any error.
        if (device == null || string.IsNullOrWhiteSpace(device.DeviceId))
        {
            return;
        }

        if (device.IsCurrentDevice)
        {
            return;
        }

        try
        {
            IsDevicesLoading = true;
            DevicesError = null;
            await _deviceManagement.RevokeDeviceAsync(device.DeviceId).ConfigureAwait(true);
            // The list is fetched again after a revoke instead of removing the item locally. If
            // the revoke throws, this line is skipped and the old list remains.
            Devices = await _deviceManagement.ListDevicesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to revoke device {DeviceId}", device.DeviceId);
            DevicesError = "Failed to disconnect device: " + ex.Message;
        }
        finally
        {
            IsDevicesLoading = false;
        }
    }
}
