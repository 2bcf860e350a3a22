using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels.Settings;

/// <summary>
/// Represents a family invitation in the list.
/// </summary>
public sealed record MyFamilyInvitationItem(Guid Id, string FamilyName, string RoleLabel, string ExpiresAt);

/// <summary>
/// Represents a family member in a family list.
/// </summary>
public sealed record FamilyMemberItem(Guid Id, string DisplayId, string RoleLabel, string AddedAt);

/// <summary>
/// Represents a family invitation in a family's invitation list.
/// </summary>
public sealed record FamilyInvitationItem(Guid Id, string Email, string RoleLabel, string ExpiresAt);
