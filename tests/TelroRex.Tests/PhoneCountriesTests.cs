/*
 * Checks PhoneCountries input parsing. With a leading plus, the longest matching dial code picks
 * the country. Without one, the fallback country is kept and the national digits are cut to
 * length.
 */
using TelroRex.Core.Domain;

namespace TelroRex.Tests;

public class PhoneCountriesTests
{
    [Fact]
    public void ParseInput_detects_the_longest_dial_code_and_composes_it_back()
    {
        // Ukraine is chosen over the US fallback because +380 is matched. The spaces, parentheses
        // and dashes are dropped from the national digits.
        var parsed = PhoneCountries.ParseInput("+380 (44) 123-45-67", PhoneCountries.ByIso("US")!);

        Assert.Equal("UA", parsed.Country.IsoCode);
        Assert.Equal("441234567", parsed.NationalDigits);
        Assert.Equal("+380441234567", PhoneCountries.ComposeFullNumber(parsed.Country, parsed.NationalDigits));
        Assert.Equal("EE", PhoneCountries.ParseInput("+372 5123 4567", PhoneCountries.ByIso("US")!).Country.IsoCode);
    }

    [Fact]
    public void ParseInput_without_plus_keeps_the_fallback_and_cuts_extra_digits()
    {
        var us = PhoneCountries.ByIso("US")!;

        // Digits beyond ten are cut: 4155550123999 becomes 4155550123.
        var parsed = PhoneCountries.ParseInput("415 555 0123 999", us);

        Assert.Same(us, parsed.Country);
        Assert.Equal("4155550123", parsed.NationalDigits);
    }
}
