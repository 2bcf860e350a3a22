using System.Collections.Generic;
using TelroRex.Core.Application.Ports;

namespace TelroRex.Core.Application.UseCases;

/// <summary>Optional per-connection settings supplied by the platform layer.</summary>
public sealed record ConnectionOptions
{
    public bool IsProxyMode { get; init; }

    /// <summary>
    /// May be null; ProxyModePolicy decides how this list applies.
    /// </summary>
    public IReadOnlyList<string>? ProxyDomains { get; init; }

    /// <summary>
    /// Defaults to ProxyOnlyList when the platform layer leaves it unset.
    /// </summary>
    public ProxyModePolicy ProxyModePolicy { get; init; } = ProxyModePolicy.ProxyOnlyList;

    public bool ProxyYouTube { get; init; } = false;

    public bool ProxyTwitch { get; init; } = false;

    /// <summary>
    /// Game Boost part of the session, built by ConnectToServerUseCase; null when nothing is boosted.
    /// </summary>
    public GameBoostConfig? GameBoost { get; init; }
}
