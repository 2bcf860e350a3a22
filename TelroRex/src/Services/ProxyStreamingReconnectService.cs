using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Application.UseCases;

namespace TelroRex.Services;

/// <summary>
/// Brings a changed YouTube / Twitch choice to the running session: the current server is
/// connected again, through <see cref="ConnectToServerUseCase"/> (so the plan gates and fresh
/// credentials apply), with the session's options and the saved streaming choices.
/// </summary>
public sealed class ProxyStreamingReconnectService : IProxyStreamingReconnectService
{
    private readonly IVpnConnectionManager _connectionManager;
    private readonly ConnectToServerUseCase _connectUseCase;
    private readonly IUserSettingsProvider _userSettings;
    private readonly ILogger<ProxyStreamingReconnectService> _logger;

    public ProxyStreamingReconnectService(
        IVpnConnectionManager connectionManager,
        ConnectToServerUseCase connectUseCase,
        IUserSettingsProvider userSettings,
        ILogger<ProxyStreamingReconnectService> logger)
    {
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _connectUseCase = connectUseCase ?? throw new ArgumentNullException(nameof(connectUseCase));
        _userSettings = userSettings ?? throw new ArgumentNullException(nameof(userSettings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Only a connected session is reconnected; the streaming choices shape the proxy lists, so a
    /// VPN (TUN) session is left alone unless <paramref name="includeTun"/> is set.
    /// </summary>
    public void RequestReconnectIfNeeded(bool includeTun = false)
    {
        if (_connectionManager.CurrentState != VpnConnectionState.Connected
            || _connectionManager.CurrentServer is not { } server)
            return;

        var options = _connectionManager.CurrentConnectionOptions ?? new ConnectionOptions();
        if (!options.IsProxyMode && !includeTun)
            return;

        _ = ReconnectAsync(server, options with { ProxyYouTube = _userSettings.ProxyYouTube, ProxyTwitch = _userSettings.ProxyTwitch });
    }

    private async Task ReconnectAsync(Core.Domain.Entities.VpnServerEntity server, ConnectionOptions options)
    {
        try
        {
            var result = await _connectUseCase.ExecuteAsync(server, options).ConfigureAwait(false);
            if (!result.IsSuccess)
                _logger.LogWarning("Streaming reconnect failed: {Error}", result.ErrorMessage);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Streaming reconnect failed");
        }
    }
}
