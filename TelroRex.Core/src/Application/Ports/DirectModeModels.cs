/*
 * Defines the options passed to a direct-mode service, the state snapshot it exposes, the service
 * contract and an exception that carries a short error code. Start and reload take options,
 * changes are signalled through Changed, and failures can surface as a DirectModeException whose
 * Code is also its message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelroRex.Core.Application.Ports;

public sealed record DirectOptions
{
    public bool AutoDetect { get; init; }
    public DirectProfile Profile { get; init; }
    public bool HandleHttp { get; init; } = true;
    public bool HandleQuic { get; init; }
    public bool UseAdvancedConfiguration { get; init; }
    public bool UseManualSettings { get; init; }
    public string AdvancedConfiguration { get; init; } = "";
    /// <summary>
    /// Newline-separated list of domains used when no other list is supplied.
    /// </summary>
    public string Domains { get; init; } =
        "youtube.com\nyoutu.be\ngooglevideo.com\nytimg.com\ndiscord.com\ndiscord.gg\ndiscord.media\ndiscordapp.com\ndiscordapp.net\nsteampowered.com\nsteamcommunity.com\nsteamstatic.com";
    public string ExcludedDomains { get; init; } =
        "service-one.example\nservice-two.example\nservice-three.example\nservice-four.example";
}

public sealed record DirectModeSnapshot(
    DirectModeState State,
    string? ErrorCode = null);

public interface IDirectModeService
{
    DirectModeSnapshot Snapshot { get; }
    /// <summary>
    /// The default implementation reports no options; implementers override it to expose the active
    /// ones.
    /// </summary>
    DirectOptions? Options => null;
    bool IsActive { get; }
    event EventHandler? Changed;
    Task StartAsync(DirectOptions options, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Unless an implementation overrides it, reload returns an already faulted task with code
    /// restart_required rather than throwing synchronously.
    /// </summary>
    Task ReloadAsync(DirectOptions options, CancellationToken cancellationToken = default) =>
        Task.FromException(new DirectModeException("restart_required"));
}

/// <summary>
/// The code is passed as the base exception message, so Message and Code hold the same text.
/// </summary>
public sealed class DirectModeException(string code, Exception? inner = null) : Exception(code, inner)
{
    public string Code { get; } = code;
}
