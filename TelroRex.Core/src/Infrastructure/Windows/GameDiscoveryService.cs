/*
 * Builds game entries from Steam's install data. Library folders come from the Steam folder and
 * its libraryfolders.vdf, each app manifest is read with a key/value regex, and the largest
 * executable under the game's folder becomes its primary executable. Each entry passes through
 * NormalizeEntry and is kept only if IsSupportedGameProfile accepts it. Validation just checks
 * that the executable file exists.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Infrastructure.Windows;

/// <summary>
/// Finds the games installed through Steam (its library folders and app manifests) and checks game
/// entries by their executables. Launchers, browsers and messengers are not games.
/// </summary>
public sealed partial class GameDiscoveryService : IGameDiscoveryService
{
    /// <summary>
    /// The scan walks folders synchronously, so it runs on the thread pool; cancellation is checked
    /// once per manifest.
    /// </summary>
    public Task<IReadOnlyList<GameProfile>> ScanInstalledGamesAsync(CancellationToken cancellationToken = default) =>
        Task.Run<IReadOnlyList<GameProfile>>(() =>
        {
            var games = new List<GameProfile>();
            foreach (var library in SteamLibraries())
            {
                var steamApps = Path.Combine(library, "steamapps");
                if (!Directory.Exists(steamApps))
                    continue;

                foreach (var manifest in Directory.EnumerateFiles(steamApps, "appmanifest_*.acf"))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var text = File.ReadAllText(manifest);
                    var installDir = VdfValue(text, "installdir");
                    var folder = installDir is null ? null : Path.Combine(steamApps, "common", installDir);
                    // The largest executable of the game's folder is taken as the game itself.
                    var exe = folder is null || !Directory.Exists(folder)
                        ? null
                        : Directory.EnumerateFiles(folder, "*.exe", SearchOption.AllDirectories)
                            .OrderByDescending(path => new FileInfo(path).Length)
                            .FirstOrDefault();
                    // Manifests without installdir, or whose folder is gone or holds no .exe,
                    // produce no entry.
                    if (exe is null)
                        continue;

                    // The id falls back to installdir when appid is missing, e.g. appid 440 gives
                    // "steam:440"; installdir is non-null here because an exe was found under it.
                    var profile = NormalizeEntry(new GameProfile
                    {
                        Id = "steam:" + (VdfValue(text, "appid") ?? installDir),
                        DisplayName = VdfValue(text, "name") ?? installDir!,
                        PrimaryExePath = exe,
                        IconPath = exe,
                    });
                    if (IsSupportedGameProfile(profile))
                        games.Add(profile);
                }
            }

            return games;
        }, cancellationToken);

    public GameProfile NormalizeEntry(GameProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The primary executable joins the process names and each is normalized; OfType drops null
        // results, and Distinct keeps the first spelling of names that differ only in case.
        var processNames = profile.ProcessNames
            .Append(profile.PrimaryExePath)
            .Select(ProxyProtectedProcessNames.Normalize)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A blank id becomes the trimmed, lowercased primary path, else the first process name,
        // else an empty string; a blank display name likewise becomes that first name without its
        // extension.
        var id = string.IsNullOrWhiteSpace(profile.Id)
            ? (profile.PrimaryExePath ?? processNames.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant()
            : profile.Id.Trim();
        var displayName = string.IsNullOrWhiteSpace(profile.DisplayName)
            ? Path.GetFileNameWithoutExtension(processNames.FirstOrDefault() ?? string.Empty)
            : profile.DisplayName.Trim();
        return profile with { Id = id, DisplayName = displayName, ProcessNames = processNames };
    }

    public bool IsSupportedGameProfile(GameProfile profile) =>
        profile.ProcessNames.Count > 0 &&
        !profile.ProcessNames.Any(name => ProxyProtectedProcessNames.IsProtected(name) || SteamRouting.IsProcess(name));

    public Task<GameValidationResult> ValidateGameAsync(string? primaryExePath, CancellationToken cancellationToken = default) =>
        Task.FromResult(new GameValidationResult(!string.IsNullOrWhiteSpace(primaryExePath) && File.Exists(primaryExePath)));

    /// <summary>
    /// Steam's own folder (from the registry on Windows) and every library its libraryfolders.vdf
    /// names.
    /// </summary>
    private static IEnumerable<string> SteamLibraries()
    {
        // Without a registry value, or off Windows, Steam is assumed to be under Program Files
        // (x86).
        var steam = OperatingSystem.IsWindows()
            ? Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string
            : null;
        steam ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        var libraries = new List<string> { steam };
        var folders = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(folders))
        {
            // The VDF file escapes backslashes, so each doubled one is halved; duplicates of the
            // Steam folder are then removed case-insensitively.
            libraries.AddRange(VdfPath().Matches(File.ReadAllText(folders))
                .Select(match => match.Groups[1].Value.Replace(@"\\", @"\")));
        }

        return libraries.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static string? VdfValue(string text, string key)
    {
        // Only the first match counts, compared case-insensitively; an empty quoted value gives an
        // empty string, not null.
        var match = Regex.Match(text, "\"" + key + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex VdfPath();
}
