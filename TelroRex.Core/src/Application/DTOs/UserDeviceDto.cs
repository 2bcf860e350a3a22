using System.Text.Json.Serialization;

namespace TelroRex.Core.Application.DTOs;

/// <summary>
/// One device signed in to the account.
/// </summary>
public sealed class UserDeviceDto
{
    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = string.Empty;

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; init; }

    /// <summary>
    /// windows, macos, linux, android, ios, web, tv or automotive.
    /// </summary>
    [JsonPropertyName("device_class")]
    public string? DeviceClass { get; init; }

    [JsonPropertyName("os_name")]
    public string? OsName { get; init; }

    [JsonPropertyName("location_label")]
    public string? LocationLabel { get; init; }

    /// <summary>
    /// ISO 8601 time of the device's last request.
    /// </summary>
    [JsonPropertyName("last_seen_at")]
    public string? LastSeenAt { get; init; }

    [JsonPropertyName("is_current_device")]
    public bool IsCurrentDevice { get; init; }

    [JsonPropertyName("active_session_count")]
    public int ActiveSessionCount { get; init; }
}
