using System.Collections.Generic;
using System.Globalization;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Services;

/// <summary>
/// Resolves the Windows locale (CultureInfo.CurrentUICulture / CurrentCulture) against
/// the supported-language list to pick a default UI language.
///
/// Resolution rules:
///   1) Exact match (e.g. zh-CN ↔ zh-CN, zh-TW ↔ zh-TW)         → return that code
///   2) Two-letter base match    (e.g. fr-CA → fr, de-AT → de)  → return the base code
///   3) Parent of the UI culture (e.g. es-MX → es, pt-BR → pt)  → return the base code
///   4) Otherwise fall back to   "en"
/// </summary>
public static class SystemLanguageResolver
{
    // Build the supported-code lookup straight from Language.GetAllLanguages(),
    // so there is no parallel list to update.
    private static readonly HashSet<string> SupportedCodes =
        Language.GetAllLanguages().Select(l => l.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the short code of the best-matching supported language
    /// for the current UI culture, or "en" if none match.
    /// </summary>
    public static string Resolve()
    {
        foreach (var culture in EnumerateCandidateCultures())
        {
            var normalized = NormalizeToSupported(culture);
            if (normalized != null) return normalized;
        }
        // Returned when no candidate culture matches, including when the parent lookup threw.
        return "en";
    }

    private static IEnumerable<CultureInfo> EnumerateCandidateCultures()
    {
        // CurrentUICulture is the more semantically-correct value for UI localization,
        // CurrentCulture is the formatting locale.
        yield return CultureInfo.CurrentUICulture;

        // The formatting locale is tried only when it differs from the UI locale, so the same
        // culture is not checked twice.
        if (!string.Equals(CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentCulture.Name, StringComparison.OrdinalIgnoreCase))
        {
            yield return CultureInfo.CurrentCulture;
        }

        // Try the direct parent of CurrentUICulture (e.g. es-MX -> es).
        if (CultureInfo.CurrentUICulture.IsNeutralCulture) yield break;

        // CultureInfo.Parent can throw CultureNotFoundException for some custom system locales.
        CultureInfo? parent = null;
        try { parent = CultureInfo.CurrentUICulture.Parent; } catch (CultureNotFoundException) { }
        if (parent != null) yield return parent;
    }

    private static string? NormalizeToSupported(CultureInfo culture)
    {
        // Full tag match (zh-CN, zh-TW). Returns the supported code itself, so zh-CN and zh-TW
        // stay apart.
        if (SupportedCodes.Contains(culture.Name))
        {
            return culture.Name;
        }
        // Base code match (e.g. fr-CA -> fr, de-AT -> de)
        var twoLetterCode = culture.TwoLetterISOLanguageName;
        // For example, de-AT gives "de", which is returned only when "de" itself is in the
        // supported list.
        if (!SupportedCodes.Contains(twoLetterCode)) return null;
        return twoLetterCode;
    }
}
