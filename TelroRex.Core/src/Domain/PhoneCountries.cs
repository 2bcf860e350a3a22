/*
 * Holds a fixed table of registration countries and the phone-number helpers built on it. ByIso is
 * the lookup that the other members use. DefaultForLanguage picks a starting country, ParseInput
 * splits typed text into a country and its national digits, and ComposeFullNumber joins them back
 * as dial code plus digits. Parsing scans SortedByDialLength, a copy of the table ordered by
 * dial-code length, built once when the type is initialized.
 */
using System.Globalization;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Domain;

/// <summary>Curated registration countries.</summary>
public static class PhoneCountries
{
    /// <summary>
    /// The list order counts where dial codes tie: RU and KZ share +7, and the stable sort below
    /// keeps RU ahead of KZ, so a "+7" input is taken as RU.
    /// </summary>
    public static IReadOnlyList<PhoneCountry> All { get; } = new List<PhoneCountry>
    {
        new() { IsoCode = "US", DisplayName = "United States", DialCode = "+1", GroupSizes = [3, 3, 4] },
        new() { IsoCode = "GB", DisplayName = "United Kingdom", DialCode = "+44", GroupSizes = [4, 3, 4] },
        new() { IsoCode = "RU", DisplayName = "Россия", DialCode = "+7", GroupSizes = [3, 3, 2, 2] },
        new() { IsoCode = "KZ", DisplayName = "Kazakhstan", DialCode = "+7", GroupSizes = [3, 3, 2, 2] },
        new() { IsoCode = "ES", DisplayName = "España", DialCode = "+34", GroupSizes = [3, 3, 3] },
        new() { IsoCode = "FR", DisplayName = "France", DialCode = "+33", GroupSizes = [1, 2, 2, 2, 2] },
        new() { IsoCode = "PT", DisplayName = "Portugal", DialCode = "+351", GroupSizes = [3, 3, 3] },
        new() { IsoCode = "BR", DisplayName = "Brasil", DialCode = "+55", GroupSizes = [2, 5, 4] },
        new() { IsoCode = "CN", DisplayName = "中国", DialCode = "+86", GroupSizes = [3, 4, 4] },
        new() { IsoCode = "IN", DisplayName = "India", DialCode = "+91", GroupSizes = [5, 5] },
        new() { IsoCode = "ID", DisplayName = "Indonesia", DialCode = "+62", GroupSizes = [3, 3, 4, 3] },
        new() { IsoCode = "SA", DisplayName = "Saudi Arabia", DialCode = "+966", GroupSizes = [2, 3, 4] },
        new() { IsoCode = "AE", DisplayName = "United Arab Emirates", DialCode = "+971", GroupSizes = [2, 3, 4] },
        new() { IsoCode = "EE", DisplayName = "Eesti", DialCode = "+372", GroupSizes = [4, 4] },
        new() { IsoCode = "BD", DisplayName = "বাংলাদেশ", DialCode = "+880", GroupSizes = [4, 6] },
        new() { IsoCode = "DE", DisplayName = "Deutschland", DialCode = "+49", GroupSizes = [3, 3, 4, 3] },
        new() { IsoCode = "NL", DisplayName = "Nederland", DialCode = "+31", GroupSizes = [2, 3, 4] },
        new() { IsoCode = "BE", DisplayName = "Belgique", DialCode = "+32", GroupSizes = [3, 2, 2, 2] },
        new() { IsoCode = "UA", DisplayName = "Україна", DialCode = "+380", GroupSizes = [2, 3, 2, 2] },
        new() { IsoCode = "TR", DisplayName = "Türkiye", DialCode = "+90", GroupSizes = [3, 3, 4] },
        new() { IsoCode = "IT", DisplayName = "Italia", DialCode = "+39", GroupSizes = [3, 3, 4] },
        new() { IsoCode = "PL", DisplayName = "Polska", DialCode = "+48", GroupSizes = [3, 3, 3] },
        new() { IsoCode = "JP", DisplayName = "日本", DialCode = "+81", GroupSizes = [2, 4, 4] },
        new() { IsoCode = "KR", DisplayName = "대한민국", DialCode = "+82", GroupSizes = [2, 4, 4] },
    }.AsReadOnly();

    /// <summary>
    /// Static initializers run in textual order, so this must stay below All, which would otherwise
    /// still be null here. Longest prefix first means ParseInput matches the longest listed dial
    /// code that begins the digits, not a shorter one that also fits.
    /// </summary>
    private static readonly PhoneCountry[] SortedByDialLength =
        All.OrderByDescending(c => c.DialDigits.Length).ToArray();

    /// <summary>
    /// Ordinal, case-insensitive match, so "gb" finds GB; an unknown or null code gives null.
    /// </summary>
    public static PhoneCountry? ByIso(string isoCode) =>
        All.FirstOrDefault(c => c.IsoCode.Equals(isoCode, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The machine's current region wins when it is in the table, so the tag is consulted only for
    /// a region that is not listed.
    /// </summary>
    public static PhoneCountry DefaultForLanguage(string languageTag)
    {
        ArgumentNullException.ThrowIfNull(languageTag);
        // For example, a machine set to region DE returns Deutschland even for the tag "ru-RU".
        var byRegion = ByIso(RegionInfo.CurrentRegion.TwoLetterISORegionName);
        if (byRegion is not null)
            return byRegion;
        // Only the part before the first '-' is compared, case-sensitively: "ru-RU" gives RU,
        // while "RU", "en" or an empty tag all fall through to US.
        return languageTag.Split('-')[0] switch
        {
            "ru" => Require("RU"),
            "es" => Require("ES"),
            "fr" => Require("FR"),
            "pt" => Require("PT"),
            "zh" => Require("CN"),
            "hi" => Require("IN"),
            "id" => Require("ID"),
            "ar" => Require("SA"),
            "et" => Require("EE"),
            "bn" => Require("BD"),
            _ => Require("US"),
        };
    }

    /// <summary>Parses user input; falls back to <paramref name="fallbackCountry"/> when no + prefix.</summary>
    public static ParsedPhoneInput ParseInput(string raw, PhoneCountry fallbackCountry)
    {
        // Both arguments are required; a null throws before any parsing.
        ArgumentNullException.ThrowIfNull(raw);
        ArgumentNullException.ThrowIfNull(fallbackCountry);

        var trimmed = raw.Trim();
        // Blank input keeps the fallback country with no digits, so a caller can show an empty
        // field.
        if (string.IsNullOrEmpty(trimmed))
            return new ParsedPhoneInput { Country = fallbackCountry, NationalDigits = string.Empty };

        // Spaces, dashes, brackets and the '+' are dropped; only characters that char.IsDigit
        // accepts survive.
        var allDigits = new string(trimmed.Where(char.IsDigit).ToArray());
        // Input with no digits at all, such as "+" or "()", is treated like blank input.
        if (allDigits.Length == 0)
            return new ParsedPhoneInput { Country = fallbackCountry, NationalDigits = string.Empty };

        // Only a leading '+', after trimming, selects the country from the digits. For example,
        // "+44 7700 900123" gives the digits "447700900123", GB matches "44", and "7700900123"
        // remains.
        if (trimmed.StartsWith('+'))
        {
            // If no listed code matches, the fallback is used, and its own dial-code length is
            // still sliced off the front of the digits.
            var matched = SortedByDialLength.FirstOrDefault(c => allDigits.StartsWith(c.DialDigits, StringComparison.Ordinal))
                          ?? fallbackCountry;
            var rest = allDigits[matched.DialDigits.Length..];
            // Extra digits are cut from the end, keeping the first MaxNationalDigits.
            if (rest.Length > matched.MaxNationalDigits)
                rest = rest[..matched.MaxNationalDigits];
            return new ParsedPhoneInput { Country = matched, NationalDigits = rest };
        }

        // Without '+', every digit counts as national for the fallback. For example, "07700
        // 900123" with GB keeps "07700900123", leading zero included, before the length cut.
        var cut = allDigits.Length > fallbackCountry.MaxNationalDigits
            ? allDigits[..fallbackCountry.MaxNationalDigits]
            : allDigits;
        return new ParsedPhoneInput { Country = fallbackCountry, NationalDigits = cut };
    }

    /// <summary>
    /// Returns the dial code, with its '+', followed by the cleaned digits. For example, GB with
    /// "7700 900123" gives "+447700900123".
    /// </summary>
    public static string ComposeFullNumber(PhoneCountry country, string nationalDigits)
    {
        ArgumentNullException.ThrowIfNull(country);
        ArgumentNullException.ThrowIfNull(nationalDigits);
        var national = new string(nationalDigits.Where(char.IsDigit).ToArray());
        // The digits are cut to the same length limit as in ParseInput.
        if (national.Length > country.MaxNationalDigits)
            national = national[..country.MaxNationalDigits];
        return country.DialCode + national;
    }

    /// <summary>
    /// Each ISO code named in DefaultForLanguage must exist in All; otherwise this throws
    /// InvalidOperationException at the point of the call.
    /// </summary>
    private static PhoneCountry Require(string isoCode) =>
        ByIso(isoCode) ?? throw new InvalidOperationException($"Phone country {isoCode} is not configured");
}
