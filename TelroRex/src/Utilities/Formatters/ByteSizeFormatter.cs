using System.Globalization;

namespace TelroRex.Utilities.Formatters;

/// <summary>
/// Formats transfer rates in binary units: B, KB, MB, GB (1 KB = 1024 B).
/// </summary>
public static class ByteSizeFormatter
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>
    /// For example 1536 gives "1.5 KB/s"; zero or less gives "0 B/s".
    /// </summary>
    public static string FormatBytesPerSecond(long bytesPerSecond)
    {
        var (value, unit) = FormatBytesPerSecondSplit(bytesPerSecond);
        return value + unit;
    }

    /// <summary>
    /// Splits the rate into the amount with its unit and the "/s" suffix, e.g. ("1.5 KB", "/s").
    /// </summary>
    public static (string Value, string Unit) FormatBytesPerSecondSplit(long bytesPerSecond)
    {
        double size = Math.Max(0, bytesPerSecond);
        var index = 0;
        while (size >= 1024 && index < Units.Length - 1)
        {
            size /= 1024;
            index++;
        }

        var amount = index == 0
            ? size.ToString("0", CultureInfo.CurrentCulture)
            : size.ToString("0.0", CultureInfo.CurrentCulture);
        return ($"{amount} {Units[index]}", "/s");
    }
}
