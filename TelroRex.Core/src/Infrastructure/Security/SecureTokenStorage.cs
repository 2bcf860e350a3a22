using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelroRex.Core.Application.Ports;

namespace TelroRex.Core.Infrastructure.Security;

/// <summary>
/// Keeps the session's access and refresh tokens in one file, by default
/// %LocalAppData%\TelroRex\session.dat, protected with DPAPI for the current user on Windows (a plain
/// file elsewhere, where the app does not run).
/// </summary>
public sealed class SecureTokenStorage : ISecureTokenStorage
{
    private static readonly byte[] Entropy = "TelroRex.Session"u8.ToArray();
    private readonly string _filePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="directory">Folder of the file; null is %LocalAppData%\TelroRex.</param>
    public SecureTokenStorage(string? directory = null)
    {
        directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroRex");
        _filePath = Path.Combine(directory, "session.dat");
    }

    public Task SaveTokenAsync(string token, CancellationToken cancellationToken = default) =>
        SaveTokensAsync(token, null, cancellationToken);

    public async Task SaveTokensAsync(string accessToken, string? refreshToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new StoredSession(accessToken, refreshToken));
        if (OperatingSystem.IsWindows())
        {
            bytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.WriteAllBytesAsync(_filePath, bytes, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string?> LoadTokenAsync(CancellationToken cancellationToken = default) =>
        (await LoadAsync(cancellationToken).ConfigureAwait(false))?.AccessToken;

    public async Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken = default) =>
        (await LoadAsync(cancellationToken).ConfigureAwait(false))?.RefreshToken;

    public async Task ClearTokenAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            File.Delete(_filePath);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> HasSavedTokenAsync(CancellationToken cancellationToken = default)
    {
        var session = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return !string.IsNullOrWhiteSpace(session?.AccessToken) || !string.IsNullOrWhiteSpace(session?.RefreshToken);
    }

    /// <summary>
    /// The saved pair, or null when there is none or it can't be read (another user's or a broken
    /// file counts as none).
    /// </summary>
    private async Task<StoredSession?> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var bytes = await File.ReadAllBytesAsync(_filePath, cancellationToken).ConfigureAwait(false);
            if (OperatingSystem.IsWindows())
            {
                bytes = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
            }

            return JsonSerializer.Deserialize<StoredSession>(bytes);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private sealed record StoredSession(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken);
}
