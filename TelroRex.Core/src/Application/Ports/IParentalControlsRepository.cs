/*
 * Declares parental-control operations: profiles are listed or created, rules are listed per
 * profile, added with a type, target and priority, or deleted by rule id, and a profile is
 * assigned to or unassigned from a user by both ids.
 */
using TelroRex.Core.Application.DTOs;

namespace TelroRex.Core.Application.Ports;

public interface IParentalControlsRepository
{
    Task<IReadOnlyList<ParentalProfileDto>> ListProfilesAsync(CancellationToken cancellationToken = default);
    Task<ParentalProfileDto> CreateProfileAsync(string name, string? description = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ParentalRuleDto>> ListRulesAsync(Guid profileId, CancellationToken cancellationToken = default);
    Task AddRuleAsync(Guid profileId, string ruleType, string target, int priority, CancellationToken cancellationToken = default);
    Task DeleteRuleAsync(Guid ruleId, CancellationToken cancellationToken = default);
    Task AssignProfileAsync(Guid profileId, Guid userId, CancellationToken cancellationToken = default);
    Task UnassignProfileAsync(Guid profileId, Guid userId, CancellationToken cancellationToken = default);
}
