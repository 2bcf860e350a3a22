/*
 * Classifies a news item as Delay, Release or Other by looking for English and Russian keywords in
 * its lowercased title and summary.
 */
using System;

namespace TelroRex.Services.News;

internal static class NewsClassifier
{
    // Aggressive delay keywords for gaming news (en/ru)
    static readonly string[] DelayKeywords = new[]
    {
        "delay", "delayed", "postponed", "postpone",
        "pushed back",
        "slips to", "slipped to",
        "перенос", "перенесли", "перенесён", "перенесен",
        "отложен", "отложили", "задерж", "сдвинул"
    };

    static readonly string[] ReleaseKeywords = new[]
    {
        "out now", "available now", "launch", "launches",
        "released", "release date", "now available",
        "вышла", "вышел", "релиз", "доступна", "доступен",
        "дата релиза", "выходит"
    };

    /// <summary>
    /// Delay is checked first, so text with both "delayed" and "release date" is classified as
    /// Delay.
    /// </summary>
    public static NewsItemKind ClassifyFromText(string title, string? summary)
    {
        var text = (title + " " + (summary ?? string.Empty)).ToLowerInvariant();

        if (ContainsAny(text, DelayKeywords))
            return NewsItemKind.Delay;

        if (ContainsAny(text, ReleaseKeywords))
            return NewsItemKind.Release;

        return NewsItemKind.Other;
    }

    static bool ContainsAny(string haystack, string[] needles)
    {
        foreach (var n in needles)
        {
            // The text is lowercased and every keyword is lowercase, so ordinal substring matching
            // works. Stems like "задерж" match any word form, and "launch" also matches inside
            // "relaunch".
            if (haystack.Contains(n, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
