/*
 * Declares GameBoost profile operations: listing profiles, adding or updating one, switching one
 * on or off by id, removing one, and reading overall status. Every write except removal returns a
 * profile DTO.
 */
using ValreDor.GameBoost.Shared.Profiles;

namespace TelroRex.Core.Application.Ports;

public interface IGameBoostRoutingRepository
{
    Task<IReadOnlyList<GameBoostProfileDto>> ListProfilesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// A single call covers both inserting and updating the given profile.
    /// </summary>
    Task<GameBoostProfileDto> AddOrUpdateProfileAsync(
        GameBoostProfileDto profile,
        CancellationToken cancellationToken = default);

    Task<GameBoostProfileDto> EnableProfileAsync(Guid profileId, CancellationToken cancellationToken = default);

    Task<GameBoostProfileDto> DisableProfileAsync(Guid profileId, CancellationToken cancellationToken = default);

    Task RemoveProfileAsync(Guid profileId, CancellationToken cancellationToken = default);

    Task<GameBoostStatusDto> GetStatusAsync(CancellationToken cancellationToken = default);
}
