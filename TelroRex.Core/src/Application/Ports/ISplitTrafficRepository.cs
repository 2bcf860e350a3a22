using TelroRex.Core.Application.DTOs;
using TelroRex.Core.Infrastructure.Api;

namespace TelroRex.Core.Application.Ports;

/// <summary>
/// Repository interface for split-tunnel configuration operations.
/// </summary>
public interface ISplitTrafficRepository
{
    /// <summary>
    /// Load the current split-tunnel configuration (fail-open: returns cached or default on network error).
    /// </summary>
    Task<SplitTrafficConfigResponse> GetSplitTrafficConfigAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Save the split-tunnel configuration (update only).
    /// </summary>
    Task SaveSplitTrafficConfigAsync(SplitTrafficConfigRequest config, CancellationToken cancellationToken = default);
}
