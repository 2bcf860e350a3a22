using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TelroRex.Core.Application.Ports;

namespace TelroRex.Services;

/// <summary>
/// The chosen UI language, kept as its code in %LOCALAPPDATA%\TelroRex\language.txt.
/// </summary>
public sealed class LanguagePreferenceFileStorage : ILanguagePreferenceStorage
{
    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroRex", "language.txt");

    public async Task SaveLanguageAsync(string languageCode, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        await File.WriteAllTextAsync(_filePath, languageCode.Trim(), cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> LoadLanguageAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        var code = (await File.ReadAllTextAsync(_filePath, cancellationToken).ConfigureAwait(false)).Trim();
        return code.Length == 0 ? null : code;
    }
}
