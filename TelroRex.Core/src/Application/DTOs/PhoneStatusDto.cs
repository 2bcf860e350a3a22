using System.Text.Json.Serialization;

namespace TelroRex.Core.Application.DTOs;

/// <summary>
/// The account's phone; PhoneE164 is null when none is linked.
/// </summary>
public sealed class PhoneStatusDto
{
    [JsonPropertyName("phone_e164")]
    public string? PhoneE164 { get; init; }

    [JsonPropertyName("verified")]
    public bool Verified { get; init; }
}
