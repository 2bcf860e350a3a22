namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Repository interface for user preference operations.
/// </summary>
public interface IUserPreferencesRepository
{
    /// <summary>
    /// Get the current adblock enabled status for the user.
    /// Returns default value (false) if not set.
    /// </summary>
    Task<bool> GetAdblockEnabledAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Set the adblock enabled status for the user.
    /// </summary>
    Task SetAdblockEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get DNS Shield (encrypted DNS) preference. Optional field; defaults to false if absent.
    /// </summary>
    Task<bool> GetDnsShieldEnabledAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Set DNS Shield (encrypted DNS) preference.
    /// </summary>
    Task SetDnsShieldEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
}
