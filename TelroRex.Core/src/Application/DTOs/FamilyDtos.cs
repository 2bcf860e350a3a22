/*
 * Wire shapes for a family account: the family itself, its members, the invitations it has sent,
 * the invitations addressed to the current user, and the reply to creating an invitation. Every
 * property maps to a snake_case JSON name through JsonPropertyName. String properties start as
 * empty strings, so a field missing from the JSON is read as empty rather than null.
 */
using System.Text.Json.Serialization;

namespace TelroRex.Core.Application.DTOs;

/// <summary>
/// The family as a whole; MaxMembers is carried as sent, and nothing here checks it against how
/// many members exist.
/// </summary>
public sealed class FamilyAccountDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("max_members")]
    public int MaxMembers { get; init; }

    [JsonPropertyName("created_at")]
    public DateTime CreatedAt { get; init; }
}

/// <summary>
/// One person in the family, carrying both its own Id and the account's UserId.
/// </summary>
public sealed class FamilyMemberDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("user_id")]
    public Guid UserId { get; init; }

    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    /// <summary>
    /// "owner", "admin" or "member".
    /// </summary>
    [JsonPropertyName("role")]
    public string Role { get; init; } = string.Empty;

    [JsonPropertyName("joined_at")]
    public DateTime JoinedAt { get; init; }
}

/// <summary>
/// An invitation the family has sent.
/// </summary>
public sealed class FamilyInvitationDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    [JsonPropertyName("role")]
    public string Role { get; init; } = string.Empty;

    /// <summary>
    /// Status is a free string passed through as received; no values are checked or mapped here.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public DateTime ExpiresAt { get; init; }
}

/// <summary>
/// An invitation addressed to the current user.
/// </summary>
public sealed class MyFamilyInvitationDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("family_name")]
    public string FamilyName { get; init; } = string.Empty;

    [JsonPropertyName("role")]
    public string Role { get; init; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public DateTime ExpiresAt { get; init; }
}

/// <summary>
/// The new invitation; Token is what the invitee enters to accept it.
/// </summary>
public sealed class CreateFamilyInvitationResultDto
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("token")]
    public string Token { get; init; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public DateTime ExpiresAt { get; init; }
}
