/*
 * Holds a country's dialing data and a parsed phone input that pairs one country with its national
 * digits.
 */
namespace TelroRex.Core.Domain.Entities;

public sealed class PhoneCountry
{
    public required string IsoCode { get; init; }
    public required string DisplayName { get; init; }
    public required string DialCode { get; init; }
    public required IReadOnlyList<int> GroupSizes { get; init; }

    /// <summary>
    /// Sum of the group sizes, so sizes 3, 3, 4 allow 10 digits.
    /// </summary>
    public int MaxNationalDigits => GroupSizes.Sum();

    public string DialDigits => DialCode.TrimStart('+');
}

public sealed class ParsedPhoneInput
{
    public required PhoneCountry Country { get; init; }

    public required string NationalDigits { get; init; }
}
