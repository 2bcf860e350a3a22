/*
 * Supplies default proxy domains read from an embedded text resource on first use, then cached and
 * returned for every later call.
 */
namespace TelroRex.Core;

using System.Reflection;

public static class DefaultProxyDomains
{
    private static readonly Lazy<string[]> LazyDomains = new Lazy<string[]>(Load);
    private static readonly char[] NewLineChars = { '\r', '\n' };

    public static string[] Get()
    {
        return LazyDomains.Value;
    }

    private static string[] Load()
    {
        var asm = Assembly.GetExecutingAssembly();
        // The resource name is the assembly name plus the file name; if it is absent, an empty
        // array is returned instead of throwing.
        var resourceName = asm.GetName().Name + ".DefaultProxyDomains.txt";
        using var stream = asm.GetManifestResourceStream(resourceName);
        if (stream == null)
            return Array.Empty<string>();

        using var reader = new StreamReader(stream);
        // Splitting on both CR and LF handles either line ending, and a trailing comma is removed
        // after trimming.
        return reader.ReadToEnd()
            .Split(NewLineChars, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().TrimEnd(','))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToArray();
    }
}
