/*
 * Gathers direct-connection domain lines from an embedded text resource and from a per-user text
 * file under local application data, then merges both sources into normalized suffixes. Each
 * source is read at most once per process through its own Lazy. GetSuffixes triggers both loads
 * and passes the combined lines to DomainSuffixNormalizer.NormalizeMany. A missing resource or
 * file produces an empty list instead of an error.
 */
using System.Reflection;

namespace TelroRex.Core;

/// <summary>
/// 代理默认直连域名：内嵌 <c>ProxyModeDirectBypassDomains.txt</c> + 用户目录
/// <c>%LocalAppData%\ValreDor\UserAddedDirectDomains.txt</c>。
/// </summary>
public static class ProxyModeDirectBypassDomains
{
    private static readonly char[] NewLineChars = ['\r', '\n'];

    /// <summary>
    /// Lazy's default mode runs the loader once even under concurrent access and caches the result,
    /// so later edits to the user file are not picked up by this process.
    /// </summary>
    private static readonly Lazy<string[]> LazySuffixes = new(LoadSuffixes);

    private static readonly Lazy<string[]> LazyEmbeddedRaw = new(LoadEmbeddedRawLines);

    private static readonly Lazy<string[]> LazyUserRaw = new(LoadUserAdded);

    public static string[] GetSuffixes()
    {
        return LazySuffixes.Value;
    }

    public static string[] GetEmbeddedRawLines()
    {
        return LazyEmbeddedRaw.Value;
    }

    public static string[] GetUserAddedRawLines()
    {
        return LazyUserRaw.Value;
    }

    private static string[] LoadSuffixes()
    {
        var raw = new List<string>();
        raw.AddRange(GetEmbeddedRawLines());
        raw.AddRange(GetUserAddedRawLines());
        return DomainSuffixNormalizer.NormalizeMany(raw);
    }

    private static string[] LoadEmbeddedRawLines()
    {
        var asm = Assembly.GetExecutingAssembly();
        // If no manifest resource has this exact name, the stream is null and the embedded list is
        // empty.
        var name = asm.GetName().Name + ".ProxyModeDirectBypassDomains.txt";
        using var s = asm.GetManifestResourceStream(name);
        if (s is null)
        {
            return [];
        }

        using var r = new StreamReader(s);
        // These are only pre-filtered raw lines, which GetEmbeddedRawLines returns as they are.
        // Full normalization happens later, in LoadSuffixes.
        return r.ReadToEnd()
            .Split(NewLineChars, StringSplitOptions.RemoveEmptyEntries)
            .Select(static x => x.Trim().TrimEnd(','))
            .Where(static x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith('#'))
            .ToArray();
    }

    /// <summary>用户可编辑的自定义直连：%LocalAppData%\ValreDor\UserAddedDirectDomains.txt，与内置 TXT 合并。</summary>
    private static string[] LoadUserAdded()
    {
        try
        {
            var p = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValreDor", "UserAddedDirectDomains.txt");
            if (!File.Exists(p))
            {
                return [];
            }

            return File.ReadAllText(p)
                .Split(NewLineChars, StringSplitOptions.RemoveEmptyEntries)
                .Select(static x => x.Trim().TrimEnd(','))
                .Where(static x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith('#'))
                .ToArray();
        }
        catch
        {
            // Any failure while locating or reading the file leaves the user list empty, so suffix
            // loading still succeeds using the embedded lines alone.
            return [];
        }
    }
}
