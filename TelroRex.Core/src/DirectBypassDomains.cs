/*
 * Loads direct-connection domains from an embedded text file once, then derives two cached forms
 * from that same list: dot-prefixed suffixes and bypass host patterns. Both derived lists read the
 * raw list through its lazy value, so the resource is parsed only once.
 */
using System.Reflection;

namespace TelroRex.Core;

/// <summary>
/// 从嵌入资源 DirectBypassDomains.txt 加载直连域名。
/// </summary>
public static class DirectBypassDomains
{
    private static readonly char[] NewLineChars = { '\r', '\n' };

    private static readonly Lazy<string[]> LazyRawLines = new(LoadRaw);
    private static readonly Lazy<string[]> LazySuffixes = new(LoadSuffixes);
    private static readonly Lazy<string[]> LazyBypassHosts = new(LoadBypassHosts);

    public static string[] GetEmbeddedRawLines() => LazyRawLines.Value;

    public static string[] GetSuffixes() => LazySuffixes.Value;

    public static string[] GetBypassHosts() => LazyBypassHosts.Value;

    private static string[] LoadSuffixes()
    {
        // An entry "example.org" becomes ".example.org", while one already starting with a dot is
        // kept unchanged.
        return LazyRawLines.Value
            .Select(d => d.StartsWith('.') ? d : "." + d)
            .ToArray();
    }

    private static string[] LoadBypassHosts()
    {
        var list = new List<string>();
        // Each domain yields two entries, wildcard form first, so "example.org" gives
        // "*.example.org" then "example.org", and the result has twice as many items as the raw
        // list.
        foreach (var d in LazyRawLines.Value)
        {
            list.Add("*." + d);
            list.Add(d);
        }

        return list.ToArray();
    }

    private static string[] LoadRaw()
    {
        var asm = Assembly.GetExecutingAssembly();
        var resourceName = asm.GetName().Name + ".DirectBypassDomains.txt";
        using var stream = asm.GetManifestResourceStream(resourceName);
        if (stream == null)
            return Array.Empty<string>();

        using var reader = new StreamReader(stream);
        // Lines starting with '#' are dropped as comments; the check runs after trimming, so
        // indented comment lines are dropped too.
        return reader.ReadToEnd()
            .Split(NewLineChars, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().TrimEnd(','))
            .Where(s => !string.IsNullOrWhiteSpace(s) && !s.StartsWith('#'))
            .ToArray();
    }
}
