/*
 * Declares family account operations: reading or creating the family, listing members, changing a
 * member's role, removing a member, and inviting someone by email. An invitation can be accepted
 * in two ways: by the token the invitation carries, or by the id that ListMyInvitationsAsync
 * returns for the caller.
 */
using TelroRex.Core.Application.DTOs;

namespace TelroRex.Core.Application.Ports;

public interface IFamilyRepository
{
    /// <summary>
    /// The account's family, or null when it has none yet.
    /// </summary>
    Task<FamilyAccountDto?> GetFamilyAsync(CancellationToken cancellationToken = default);
    Task<FamilyAccountDto> CreateFamilyAsync(string familyName, int maxMembers, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FamilyMemberDto>> ListMembersAsync(CancellationToken cancellationToken = default);
    Task UpdateMemberRoleAsync(Guid memberId, string role, CancellationToken cancellationToken = default);
    Task RemoveMemberAsync(Guid memberId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the other write calls except creation, this returns a result DTO rather than nothing.
    /// </summary>
    Task<CreateFamilyInvitationResultDto> CreateInvitationAsync(string email, string role, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FamilyInvitationDto>> ListInvitationsAsync(CancellationToken cancellationToken = default);
    Task AcceptInvitationAsync(string token, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MyFamilyInvitationDto>> ListMyInvitationsAsync(CancellationToken cancellationToken = default);
    Task AcceptInvitationByIdAsync(Guid invitationId, CancellationToken cancellationToken = default);
}
