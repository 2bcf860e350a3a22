/*
 * Turns a connect request into a ConnectionResult by running its steps in a fixed order.
 * Subscription and proxy access are checked first, then credentials are requested for the server,
 * then the Game Boost config is built from those credentials, and last the connection manager
 * connects. Credentials flow from the repository into both the Game Boost builder and the connect
 * call. Refusals, connect errors and cancellation come back as results rather than exceptions, and
 * a success reports health read from the manager's TransportHealth after connecting.
 */
using Microsoft.Extensions.Logging;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Domain.Repositories;

namespace TelroRex.Core.Application.UseCases;

/// <summary>
/// Connects to a chosen server: plan check, credentials from the backend, the Game Boost part, then
/// the engine. A refusal by the backend ends in its code (USER_BLOCKED, RATE_LIMIT_EXCEEDED,
/// MARATHON_UDP_UNAVAILABLE) as the error message, which the screens translate.
/// </summary>
public sealed class ConnectToServerUseCase
{
    /// <summary>
    /// Matched in order against the message of a refused credential request. The first code the
    /// message contains, ignoring case, becomes the failure message and sets the typed DeniedCode.
    /// </summary>
    private static readonly (string Code, ConnectionDeniedCode Denied)[] DeniedCodes =
    [
        ("USER_BLOCKED", ConnectionDeniedCode.UserBlocked),
        ("RATE_LIMIT_EXCEEDED", ConnectionDeniedCode.RateLimitExceeded),
        ("MARATHON_UDP_UNAVAILABLE", ConnectionDeniedCode.MarathonUdpUnavailable),
    ];

    private readonly ISubscriptionGate _subscriptionGate;
    private readonly ISubscriptionService _subscriptionService;
    private readonly IConnectionRepository _connectionRepository;
    private readonly IGameBoostConfigBuilder _gameBoostConfigBuilder;
    private readonly IVpnConnectionManager _connectionManager;
    private readonly ILogger<ConnectToServerUseCase> _logger;

    public ConnectToServerUseCase(
        ISubscriptionGate subscriptionGate,
        ISubscriptionService subscriptionService,
        IConnectionRepository connectionRepository,
        IGameBoostConfigBuilder gameBoostConfigBuilder,
        IVpnConnectionManager connectionManager,
        ILogger<ConnectToServerUseCase> logger)
    {
        // Every dependency is required, so a null one fails at construction rather than partway
        // through a connect.
        _subscriptionGate = subscriptionGate ?? throw new ArgumentNullException(nameof(subscriptionGate));
        _subscriptionService = subscriptionService ?? throw new ArgumentNullException(nameof(subscriptionService));
        _connectionRepository = connectionRepository ?? throw new ArgumentNullException(nameof(connectionRepository));
        _gameBoostConfigBuilder = gameBoostConfigBuilder ?? throw new ArgumentNullException(nameof(gameBoostConfigBuilder));
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ConnectionResult> ExecuteAsync(
        VpnServerEntity server,
        ConnectionOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(options);

        // The general subscription check runs first. Without a subscription, the VPN-connection
        // denial message is returned even for a proxy request, so the proxy check below only runs
        // for subscribers.
        if (!await _subscriptionGate.HasActiveSubscriptionAsync(cancellationToken).ConfigureAwait(false))
            return ConnectionResult.Failure(_subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.VpnConnection));
        // Proxy access is checked only when proxy mode is requested; a VPN-mode connect skips it.
        if (options.IsProxyMode
            && !await _subscriptionService.HasFeatureAccessAsync(FeatureType.ProxyConnection, cancellationToken).ConfigureAwait(false))
            return ConnectionResult.Failure(_subscriptionService.GetFeatureAccessDeniedMessage(FeatureType.ProxyConnection));

        ConnectionCredentials credentials;
        try
        {
            // The timed scope spans only the credential request, not the access checks above it.
            using (PhaseTimer.Start(_logger, "credentials"))
                credentials = await _connectionRepository.RequestCredentialsAsync(server.Id, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Connect credentials for {ServerId} refused", server.Id);
            // Example: a message containing "rate_limit_exceeded" matches the second entry, giving
            // Failure("RATE_LIMIT_EXCEEDED") with DeniedCode RateLimitExceeded. When nothing
            // matches, FirstOrDefault yields the default tuple, whose Code is null, which the next
            // line tests.
            var denied = DeniedCodes.FirstOrDefault(d => ex.Message.Contains(d.Code, StringComparison.OrdinalIgnoreCase));
            // Without a known code, the raw exception message becomes the error. DeniedCode
            // becomes Other only when the exception carries an HTTP status, and stays null for
            // exceptions without one.
            return denied.Code is not null
                ? ConnectionResult.Failure(denied.Code) with { DeniedCode = denied.Denied }
                : ConnectionResult.Failure(ex.Message) with { DeniedCode = ex.StatusCode is null ? null : ConnectionDeniedCode.Other };
        }

        // Dedicated-server access is read only after credentials were granted and is handed to the
        // builder along with those credentials.
        var allowDedicated = await _subscriptionGate.HasGameBoostDedicatedServerAccessAsync(cancellationToken).ConfigureAwait(false);
        var gameBoost = await _gameBoostConfigBuilder.BuildAsync(server, credentials, allowDedicated, cancellationToken).ConfigureAwait(false);
        // A builder warning is only logged; the connect still goes ahead with the config the
        // builder returned.
        if (gameBoost.WarningMessage is not null)
            _logger.LogWarning("Game Boost: {Warning}", gameBoost.WarningMessage);

        try
        {
            // The options are copied with the built Game Boost config, so the caller's instance is
            // left unchanged. Proxy domains are copied into an array when present and passed as
            // null otherwise.
            await _connectionManager.ConnectAsync(
                server,
                credentials,
                options.IsProxyMode ? ConnectionMode.Proxy : ConnectionMode.Vpn,
                options.ProxyDomains?.ToArray(),
                options.ProxyModePolicy,
                options.ProxyYouTube,
                options.ProxyTwitch,
                options with { GameBoost = gameBoost.Config },
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as IsCancelled with no health rather than as a failure.
            // This catch must stay before the general one, which would otherwise take it.
            return new ConnectionResult { IsCancelled = true, ConnectionHealth = ConnectionHealth.None };
        }
        catch (Exception ex)
        {
            // Any other connect error becomes a failure carrying the exception's message.
            _logger.LogError(ex, "Connect to {ServerId} failed", server.Id);
            return ConnectionResult.Failure(ex.Message);
        }

        // Health is read after ConnectAsync returns: only a Healthy transport maps to Healthy, and
        // every other transport state counts as Degraded.
        return ConnectionResult.Success(server, credentials,
            _connectionManager.TransportHealth == SessionTransportHealth.Healthy ? ConnectionHealth.Healthy : ConnectionHealth.Degraded);
    }
}
