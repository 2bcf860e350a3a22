using System.Net;
using System.Text.RegularExpressions;

namespace TelroRex.Services.News;

/// <summary>
/// Turns feed text (HTML or Steam BBCode) into one plain line for a card.
/// </summary>
internal static partial class NewsTextSanitizer
{
    /// <summary>
    /// Plain title, or null when nothing but markup and spaces is left.
    /// </summary>
    public static string? NormalizeTitle(string? raw) => Clean(raw);

    /// <summary>
    /// Plain text cut to at most <paramref name="maxChars"/> characters, an ellipsis marking a cut.
    /// </summary>
    public static string? NormalizeSummary(string? raw, int maxChars)
    {
        var text = Clean(raw);
        if (text is null || maxChars <= 0)
            return null;
        return text.Length <= maxChars ? text : text[..(maxChars - 1)].TrimEnd() + "…";
    }

    private static string? Clean(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // Tags are removed before entities are decoded, so an escaped "&lt;b&gt;" stays as text.
        var text = WebUtility.HtmlDecode(Markup().Replace(raw, " "));
        text = Spaces().Replace(text, " ").Trim();
        return text.Length == 0 ? null : text;
    }

    [GeneratedRegex(@"<[^>]*>|\[/?[a-zA-Z*]+(=[^\]]*)?\]")]
    private static partial Regex Markup();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
