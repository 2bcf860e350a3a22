/*
 * Wire shapes for parental controls: a named profile and the rules linked to it through ProfileId,
 * each property mapped to a snake_case JSON name.
 */
using System.Text.Json.Serialization;

namespace TelroRex.Core.Application.DTOs;

public sealed class ParentalProfileDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; init; }
}

public sealed class ParentalRuleDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("profile_id")]
    public Guid ProfileId { get; init; }

    /// <summary>
    /// Free string such as "block_domain" or "allow_domain".
    /// </summary>
    [JsonPropertyName("rule_type")]
    public string RuleType { get; init; } = string.Empty;

    [JsonPropertyName("target")]
    public string Target { get; init; } = string.Empty;

    /// <summary>
    /// Priority is carried as sent; nothing here sorts rules by it or decides whether a higher or
    /// lower number wins.
    /// </summary>
    [JsonPropertyName("priority")]
    public int Priority { get; init; }
}
