using System.Text.Json.Serialization;

namespace TelroRex.Core.Application.DTOs;

/// <summary>
/// Result of an update check; the version, download and notes are set only when HasUpdate is true.
/// </summary>
public sealed class UpdateCheckResult
{
    [JsonPropertyName("has_update")]
    public bool HasUpdate { get; init; }

    [JsonPropertyName("latest_version")]
    public string? LatestVersion { get; init; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; init; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; init; }

    /// <summary>
    /// Size of the installer in bytes.
    /// </summary>
    [JsonPropertyName("file_size")]
    public long FileSize { get; init; }

    /// <summary>
    /// SHA-256 of the installer, hex.
    /// </summary>
    [JsonPropertyName("checksum")]
    public string? Checksum { get; init; }

    [JsonPropertyName("is_mandatory")]
    public bool IsMandatory { get; init; }
}
