using TelroRex.Core.Application.DTOs;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Repository interface for checking software updates.
/// </summary>
public interface IUpdateRepository
{
    /// <summary>
    /// Check if a new version is available for the current platform and architecture.
    /// </summary>
    /// <param name="currentVersion">Current installed version (e.g., "1.0.0" or "1.0.0+build.123").</param>
    /// <param name="platform">Platform identifier (e.g., "windows", "macos", "android").</param>
    /// <param name="architecture">Architecture identifier (e.g., "x64", "arm64", "arm").</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Update check result.</returns>
    Task<UpdateCheckResult> CheckForUpdateAsync(
        string currentVersion,
        string platform,
        string architecture,
        CancellationToken cancellationToken = default);
}
