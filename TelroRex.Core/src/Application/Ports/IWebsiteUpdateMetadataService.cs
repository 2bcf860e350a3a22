using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Infrastructure.Updates;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Fetches and parses the latest Windows update metadata from the website.
/// </summary>
public interface IWebsiteUpdateMetadataService
{
    /// <summary>
    /// Fetch the latest Windows update metadata from the website.
    /// </summary>
    Task<WebsiteUpdateMetadata?> FetchLatestMetadataAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if the fetched website metadata indicates a newer version than currentVersion.
    /// </summary>
    Task<UpdateCheckResult> CheckForUpdateAsync(
        string currentVersion,
        CancellationToken cancellationToken = default);
}
