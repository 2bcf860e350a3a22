namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Update downloads can resume from a partial file kept per URL.
/// </summary>
public interface IUpdateDownloadService
{
    /// <summary>
    /// Download an update file with resume support and checksum verification
    /// </summary>
    /// <param name="downloadUrl">URL to download from</param>
    /// <param name="expectedChecksum">Expected SHA-256 checksum (with or without "sha256:" prefix)</param>
    /// <param name="expectedSize">Expected file size in bytes</param>
    /// <param name="progress">Progress callback (bytesReceived, totalBytes)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Path to the downloaded, verified file; a failed download or check throws</returns>
    Task<string> DownloadUpdateAsync(
        string downloadUrl,
        string expectedChecksum,
        long expectedSize,
        IProgress<(long bytesReceived, long totalBytes)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if partial download exists for given URL
    /// </summary>
    bool HasPartialDownload(string downloadUrl);

    /// <summary>
    /// Delete partial download and checksum cache files for given URL
    /// </summary>
    void CleanupDownload(string downloadUrl);
}
