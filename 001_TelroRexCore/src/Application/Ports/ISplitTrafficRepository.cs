using TelroRex.Core.Application.DTOs;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Repository interface for split-tunnel configuration operations.
/// </summary>
public interface ISplitTrafficRepository
{
    /// <summary>
    /// Load the current split-tunnel configuration (fail-open: returns cached or default on network error).
    /// </summary>
    Task<SplitTrafficConfigDto> GetSplitTrafficConfigAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Save the split-tunnel configuration (update only).
    /// </summary>
    Task SaveSplitTrafficConfigAsync(SplitTrafficConfigUpdateDto config, CancellationToken cancellationToken = default);
}
