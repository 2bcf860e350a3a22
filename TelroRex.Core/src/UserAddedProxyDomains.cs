/*
 * Reads the user's own proxy domain list from a text file in the per-user local application data
 * folder, with one entry per line, and returns the cleaned entries. A missing file or any read
 * failure gives an empty array.
 */
namespace TelroRex.Core;

public static class UserAddedProxyDomains
{
    private static readonly char[] NewLineChars = ['\r', '\n'];

    public static string[] LoadRawLines()
    {
        // Any exception, such as an I/O or access error, is caught and gives an empty array, so
        // callers never see a failure.
        try
        {
            // The file sits under the per-user local application data folder, in a "ValreDor"
            // subfolder.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValreDor", "UserAddedProxyDomains.txt");
            if (!File.Exists(path)) return [];
            // Splitting on both '\r' and '\n' handles CRLF and LF files alike, because
            // RemoveEmptyEntries drops the empty pieces in between. Lines whose trimmed text
            // starts with '#' are skipped. A line such as ", " trims down to "" and is filtered
            // out.
            return File.ReadAllText(path)
                .Split(NewLineChars, StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.Trim().TrimEnd(','))
                .Where(d => !string.IsNullOrWhiteSpace(d) && !d.StartsWith('#'))
                .ToArray();
        }
        catch { return []; }
    }
}
