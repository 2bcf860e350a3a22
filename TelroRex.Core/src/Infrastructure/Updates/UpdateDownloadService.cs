/*
 * Downloads an update file into a fixed folder under the user's local app data, resuming an
 * interrupted transfer by sending an HTTP Range request for the bytes missing from a ".partial"
 * side file. DownloadUpdateAsync first reuses a finished file if it still passes the checksum or
 * size test, then streams the response into the partial file. FinalizeDownloadAsync then moves it
 * into place, rejects content whose leading bytes match no known installer format, and checks
 * SHA-256 when one is given. File names come from the URL's last path segment, so
 * HasPartialDownload and CleanupDownload find the same files for the same URL.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TelroRex.Core.Application.Ports;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Infrastructure.Updates;

/// <summary>
/// Downloads update packages with resume support (HTTP Range) and chunked streaming.
/// Downloads are written to a .partial file first, then moved to the final location and verified.
/// </summary>
public sealed class UpdateDownloadService : IUpdateDownloadService
{
    /// <summary>
    /// Name passed to the factory, so timeouts or handlers registered under this name apply to
    /// every download request.
    /// </summary>
    private const string HttpClientName = "UpdateDownload";
    /// <summary>
    /// Serves both as the copy buffer and the FileStream buffer, so each read/write round moves at
    /// most 81,920 bytes.
    /// </summary>
    private const int BufferSize = 81920; // 80 KB chunks
    /// <summary>
    /// Appended to the final path, so "setup.exe" is written as "setup.exe.partial" until it is
    /// finalized.
    /// </summary>
    private const string PartialExtension = ".partial";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<UpdateDownloadService> _logger;
    /// <summary>
    /// Every path this class touches sits directly in this folder, keyed only by file name, so two
    /// URLs ending in the same file name share the same final and partial files.
    /// </summary>
    private readonly string _updatesDirectory;

    public UpdateDownloadService(
        IHttpClientFactory httpClientFactory,
        ILogger<UpdateDownloadService> logger)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Resolved once per instance; the folder itself is only created when a download starts.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _updatesDirectory = Path.Combine(localAppData, "ValreDor", "Updates");
    }

    /// <inheritdoc />
    public async Task<string> DownloadUpdateAsync(
        string downloadUrl,
        string expectedChecksum,
        long expectedSize,
        IProgress<(long bytesReceived, long totalBytes)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(downloadUrl);

        // Must run before any FileStream is opened here; it does nothing if the folder already
        // exists.
        Directory.CreateDirectory(_updatesDirectory);

        var fileName = GetFileNameFromUrl(downloadUrl);
        var finalPath = Path.Combine(_updatesDirectory, fileName);
        var partialPath = finalPath + PartialExtension;

        _logger.LogInformation(
            "Starting update download: url={Url}, target={Path}",
            downloadUrl,
            finalPath);

        // If a fully verified file already exists, return it
        if (File.Exists(finalPath))
        {
            var existingInfo = new FileInfo(finalPath);
            // With a checksum, the hash alone decides. Without one, the file is kept only if
            // expectedSize is positive and equals its length, so a size of zero or less always
            // forces a re-download. Example: no checksum, expectedSize 1000 and a 1000-byte file
            // means the file is returned untouched.
            var existingVerified = !string.IsNullOrWhiteSpace(expectedChecksum)
                ? await VerifyChecksumAsync(finalPath, expectedChecksum, cancellationToken).ConfigureAwait(false)
                : expectedSize > 0 && existingInfo.Length == expectedSize;

            if (existingVerified)
            {
                _logger.LogInformation("Update already downloaded and verified: {Path}", finalPath);
                // Reports the length as both received and total, so progress shows as complete.
                progress?.Report((existingInfo.Length, existingInfo.Length));
                return finalPath;
            }

            // Existing file is invalid — remove it and re-download
            File.Delete(finalPath);
        }

        // Check for partial download (resume support)
        var existingBytes = 0L;
        if (File.Exists(partialPath))
        {
            // The partial file's length becomes the resume offset; 500,000 bytes on disk produces
            // the header "Range: bytes=500000-".
            existingBytes = new FileInfo(partialPath).Length;
            _logger.LogInformation(
                "Resuming download from byte {Offset}",
                existingBytes);
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);

        if (existingBytes > 0)
        {
            // An open-ended range (no last byte) asks for everything from the offset to the end.
            request.Headers.Range = new RangeHeaderValue(existingBytes, null);
        }

        // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks
        // rather than buffered in memory; the using scope keeps the response alive until streaming
        // finishes.
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        // Check for partial content support
        if (existingBytes > 0 && response.StatusCode == HttpStatusCode.OK)
        {
            // Server doesn't support Range requests — restart from zero
            _logger.LogInformation("Server does not support Range; restarting download from zero");
            // Resetting to zero also makes DownloadStreamToFileAsync open with FileMode.Create, so
            // the full 200 body is not appended after the stale bytes.
            existingBytes = 0;
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
        else if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Range not satisfiable — start over
            _logger.LogWarning("Range not satisfiable; restarting download");
            // The 416 response carries no usable data, so a fresh request without a Range header
            // replaces it.
            existingBytes = 0;
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }

            // Re-send request without Range header
            using var retryRequest = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            using var retryResponse = await client.SendAsync(
                retryRequest,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);

            // A failing retry throws before any file is created, since the partial file was
            // already deleted above.
            retryResponse.EnsureSuccessStatusCode();
            await DownloadStreamToFileAsync(retryResponse, partialPath, existingBytes, expectedSize, progress, cancellationToken)
                .ConfigureAwait(false);
            return await FinalizeDownloadAsync(partialPath, finalPath, expectedChecksum, expectedSize, cancellationToken)
                .ConfigureAwait(false);
        }

        // Any other error status throws here before a byte is written, leaving an existing partial
        // file in place for a later resume.
        response.EnsureSuccessStatusCode();
        // For a 206 response the body is appended after existingBytes; otherwise existingBytes is
        // zero and writing starts a new file.
        await DownloadStreamToFileAsync(response, partialPath, existingBytes, expectedSize, progress, cancellationToken)
            .ConfigureAwait(false);
        return await FinalizeDownloadAsync(partialPath, finalPath, expectedChecksum, expectedSize, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public bool HasPartialDownload(string downloadUrl)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            return false;
        }

        // Uses the same name derivation as DownloadUpdateAsync, so it finds the file that call
        // would resume from.
        var fileName = GetFileNameFromUrl(downloadUrl);
        var partialPath = Path.Combine(_updatesDirectory, fileName + PartialExtension);
        return File.Exists(partialPath);
    }

    /// <inheritdoc />
    public void CleanupDownload(string downloadUrl)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            return;
        }

        var fileName = GetFileNameFromUrl(downloadUrl);
        var finalPath = Path.Combine(_updatesDirectory, fileName);
        var partialPath = finalPath + PartialExtension;

        // Failures are only logged, so cleanup never throws to the caller even if a file is
        // locked.
        TryDeleteFile(partialPath);
        TryDeleteFile(finalPath);
    }

    private async Task DownloadStreamToFileAsync(
        HttpResponseMessage response,
        string partialPath,
        long existingBytes,
        long expectedSize,
        IProgress<(long bytesReceived, long totalBytes)>? progress,
        CancellationToken cancellationToken)
    {
        // For a 206 response Content-Length counts only the remaining bytes, so the offset is
        // added: 500,000 on disk plus 1,500,000 remaining gives 2,000,000. Without Content-Length
        // the total falls back to expectedSize, or to 0 when that is not positive.
        var totalBytes = response.Content.Headers.ContentLength.HasValue
            ? existingBytes + response.Content.Headers.ContentLength.Value
            : expectedSize > 0 ? expectedSize : 0;

        await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // Append continues a resumed file and Create truncates otherwise; FileShare.None keeps
        // other handles off the file during the download.
        await using var fileStream = new FileStream(
            partialPath,
            existingBytes > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            useAsync: true);

        var buffer = new byte[BufferSize];
        var totalDownloaded = existingBytes;
        int bytesRead;

        // ReadAsync returns 0 only at end of stream; if cancellation stops the loop, the bytes
        // already written stay in the partial file for a later resume.
        while ((bytesRead = await contentStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            totalDownloaded += bytesRead;
            // Progress is reported once per chunk and counts bytes from earlier attempts too.
            progress?.Report((totalDownloaded, totalBytes));
        }

        _logger.LogInformation(
            "Download complete: {TotalBytes} bytes written to {Path}",
            totalDownloaded,
            partialPath);
    }

    private async Task<string> FinalizeDownloadAsync(
        string partialPath,
        string finalPath,
        string expectedChecksum,
        long expectedSize,
        CancellationToken cancellationToken)
    {
        // Move partial file to final location
        if (File.Exists(finalPath))
        {
            // Removed first because File.Move without overwrite throws when the destination
            // exists.
            File.Delete(finalPath);
        }

        // After the move no partial file remains, so any failure below deletes the only copy and
        // the next attempt starts from zero.
        File.Move(partialPath, finalPath);

        var actualSize = new FileInfo(finalPath).Length;

        // Reject corrupted / non-installer downloads early, so a broken download surfaces as a retryable error.
        // An .appinstaller is XML (a text manifest), so it's exempt.
        var looksLikeInstaller =
            Path.GetExtension(finalPath).Equals(".appinstaller", StringComparison.OrdinalIgnoreCase) ||
            await LooksLikeWindowsInstallerAsync(finalPath, cancellationToken).ConfigureAwait(false);
        // The installer test runs before the hash, so an error page fails here even when no
        // checksum is given.
        if (!looksLikeInstaller)
        {
            _logger.LogError(
                "Downloaded update at {Path} is not a recognizable Windows installer (size {Size}); the server likely returned an error page.",
                finalPath,
                actualSize);
            File.Delete(finalPath);
            throw new InvalidOperationException(
                "The downloaded update is not a valid installer (the server may have returned an error page or a partial file). Please try again.");
        }

        // Verify checksum when provided
        if (!string.IsNullOrWhiteSpace(expectedChecksum))
        {
            // Runs only for a non-blank checksum, which VerifyChecksumAsync compares against the
            // moved file.
            var isValid = await VerifyChecksumAsync(finalPath, expectedChecksum, cancellationToken).ConfigureAwait(false);
            if (!isValid)
            {
                _logger.LogError(
                    "Checksum verification failed for {Path} (size {Size}, manifest size {ExpectedSize}, expected sha256 {Expected}).",
                    finalPath,
                    actualSize,
                    expectedSize,
                    expectedChecksum);
                File.Delete(finalPath);
                throw new InvalidOperationException(
                    "Downloaded update failed its integrity check (SHA-256 mismatch). The download was corrupted; please try again.");
            }

            // The manifest's size hint is advisory; the SHA-256 is authoritative, so a size drift is only logged.
            if (expectedSize > 0 && actualSize != expectedSize)
            {
                _logger.LogWarning(
                    "Update size hint mismatch for {Path} (manifest {ExpectedSize}, actual {ActualSize}) but SHA-256 verified; accepting. The release manifest fileSize is stale.",
                    finalPath,
                    expectedSize,
                    actualSize);
            }

            _logger.LogInformation("Update verified by SHA-256 for {Path} ({Size} bytes).", finalPath, actualSize);
        }
        else if (expectedSize > 0 && actualSize != expectedSize)
        {
            // No checksum to trust, and the only integrity hint (size) drifted; the download is kept
            // and the signature check at launch decides.
            _logger.LogWarning(
                "Update size hint mismatch for {Path} (manifest {ExpectedSize}, actual {ActualSize}); manifest has no SHA-256, relying on the Authenticode signature check at launch.",
                finalPath,
                expectedSize,
                actualSize);
        }

        // Reached when the checksum matches or none is given; a size mismatch never rejects the
        // file.
        return finalPath;
    }

    // Weak sanity check (MZ / PK zip / OLE) to catch HTML error pages or truncated responses.
    private static async Task<bool> LooksLikeWindowsInstallerAsync(string filePath, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 8,
                useAsync: true);

            // Eight bytes cover the longest signature checked; the others need only two or four.
            var header = new byte[8];
            var read = await stream.ReadAsync(header.AsMemory(0, 8), cancellationToken).ConfigureAwait(false);
            // Files shorter than two bytes, including empty ones, can match no signature and are
            // rejected.
            if (read < 2)
            {
                return false;
            }

            // "MZ" — Windows PE executable
            if (header[0] == 0x4D && header[1] == 0x5A)
            {
                return true;
            }

            // "PK\x03\x04" — zip-based installer (MSIX/AppX, .msix/.appx)
            if (read >= 4 && header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04)
            {
                return true;
            }

            // "\xD0\xCF\x11\xE0" — OLE compound file (MSI)
            if (read >= 8
                && header[0] == 0xD0
                && header[1] == 0xCF
                && header[2] == 0x11
                && header[3] == 0xE0
                && header[4] == 0xA1
                && header[5] == 0xB1
                && header[6] == 0x1A
                && header[7] == 0xE1)
            {
                return true;
            }

            return false;
        }
        catch (IOException)
        {
            // Can't read the file (race, AV lock in flight, etc.) — treat as inconclusive and let the
            // checksum and signature checks decide.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Handled the same way as an IOException: an unreadable file passes this check.
            return true;
        }
    }

    private static async Task<bool> VerifyChecksumAsync(
        string filePath,
        string expectedChecksum,
        CancellationToken cancellationToken)
    {
        // Blank means no check requested and counts as a match; the callers in this class already
        // skip the call in that case.
        if (string.IsNullOrWhiteSpace(expectedChecksum))
        {
            return true;
        }

        // A "sha256:" prefix in any case is removed by cutting at index 7, so "sha256:AB12" is
        // compared as "AB12"; a prefix with nothing after it is treated as a pass.
        var expected = expectedChecksum.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
            ? expectedChecksum[7..]
            : expectedChecksum;

        if (string.IsNullOrWhiteSpace(expected))
        {
            return true;
        }

        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        // ToHexString produces uppercase hex, so the case-insensitive comparison below lets
        // lowercase checksums match.
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetFileNameFromUrl(string url)
    {
        try
        {
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            var fileName = Path.GetFileName(uri.IsAbsoluteUri ? uri.AbsolutePath : url);
            // A URL ending in "/" gives an empty name and falls through to the default.
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }
        catch
        {
            // Fall through to default
        }

        // Every URL that reaches this shares the same final and partial files.
        return "ValreDor_Update.exe";
    }

    private void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            // Deletion errors are only logged as warnings, so CleanupDownload can leave files
            // behind without reporting it to its caller.
            _logger.LogWarning(ex, "Failed to delete file: {Path}", path);
        }
    }
}
