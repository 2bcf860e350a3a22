/*
 * Builds the Game Boost routing configuration that decides which game processes go direct, through
 * the current relay or through a separate relay. BuildAsync keeps the user's enabled game profiles
 * that pass discovery checks and splits them into direct and relay-routed groups. For the
 * relay-routed group, ResolveGameServerAsync picks a relay and TryRequestDedicatedCredentialsAsync
 * fetches credentials for it. Each step that fails or times out falls back to the main server with
 * the "proxy" tag. All steps append to one shared warnings list, and JoinWarnings merges that list
 * into a single message on the result.
 */
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Domain.Repositories;
using Microsoft.Extensions.Logging;

namespace TelroRex.Core.Application.Services;

public sealed class GameBoostConfigBuilder : IGameBoostConfigBuilder
{
    /// <summary>
    /// Time limit for automatic relay selection, linked with the caller's token. The timeout
    /// warning in ResolveGameServerAsync states "1.5 seconds", so that text must change with this
    /// value.
    /// </summary>
    private static readonly TimeSpan AutoSelectionBudget = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Time limit for the dedicated credentials request. The matching warning text in
    /// TryRequestDedicatedCredentialsAsync says "3 seconds".
    /// </summary>
    private static readonly TimeSpan DedicatedCredentialsBudget = TimeSpan.FromSeconds(3);

    private readonly IUserSettingsProvider _userSettingsProvider;
    private readonly IVpnServerRepository _serverRepository;
    private readonly IConnectionRepository _connectionRepository;
    private readonly IGameServerSelector _serverSelector;
    private readonly IGameDiscoveryService _gameDiscoveryService;
    private readonly ILogger<GameBoostConfigBuilder> _logger;

    public GameBoostConfigBuilder(
        IUserSettingsProvider userSettingsProvider,
        IVpnServerRepository serverRepository,
        IConnectionRepository connectionRepository,
        IGameServerSelector serverSelector,
        IGameDiscoveryService gameDiscoveryService,
        ILogger<GameBoostConfigBuilder> logger)
    {
        _userSettingsProvider = userSettingsProvider ?? throw new ArgumentNullException(nameof(userSettingsProvider));
        _serverRepository = serverRepository ?? throw new ArgumentNullException(nameof(serverRepository));
        _connectionRepository = connectionRepository ?? throw new ArgumentNullException(nameof(connectionRepository));
        _serverSelector = serverSelector ?? throw new ArgumentNullException(nameof(serverSelector));
        _gameDiscoveryService = gameDiscoveryService ?? throw new ArgumentNullException(nameof(gameDiscoveryService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Result shapes: no config and no server when Game Boost is off or no game survives the
    /// checks; an empty-list "proxy" config on the main server when every game is direct; a "proxy"
    /// config on the main server for any relay fallback; a "game-proxy" config on another server on
    /// success. The third value is the count of distinct routed process names.
    /// allowDedicatedGameBoostServer is checked only after relay resolution, so lookups and
    /// selection still run when it is false.
    /// </summary>
    public async Task<GameBoostBuildResult> BuildAsync(
        VpnServerEntity mainServer,
        ConnectionCredentials mainCredentials,
        bool allowDedicatedGameBoostServer = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mainServer);
        ArgumentNullException.ThrowIfNull(mainCredentials);

        var settings = _userSettingsProvider.GameBoost;
        // Returns an empty result when the feature is off or no game is enabled; games enabled in
        // the list are not routed while the feature is off.
        if (!settings.Enabled || !settings.HasEnabledGames)
            return new GameBoostBuildResult(null, null, 0);

        var warnings = new List<string>();
        var boostedProfiles = new List<GameProfile>();
        // Profiles without a PrimaryExePath skip the on-disk check and are kept. Profiles whose
        // normalized entry has no process names are dropped without a warning.
        foreach (var profile in settings.ConfiguredGames.Where(profile => profile.IsEnabled))
        {
            // Checked once per profile, so cancellation is noticed before each disk validation
            // awaits.
            cancellationToken.ThrowIfCancellationRequested();

            var normalized = _gameDiscoveryService.NormalizeEntry(profile);
            if (normalized.ProcessNames.Count == 0)
                continue;

            if (!_gameDiscoveryService.IsSupportedGameProfile(normalized))
            {
                warnings.Add($"Skipped non-game entry: {normalized.DisplayName}");
                continue;
            }

            if (!string.IsNullOrWhiteSpace(normalized.PrimaryExePath))
            {
                var validation = await _gameDiscoveryService.ValidateGameAsync(
                    normalized.PrimaryExePath,
                    cancellationToken);
                if (!validation.Exists)
                {
                    warnings.Add($"Skipped missing game: {normalized.DisplayName}");
                    continue;
                }
            }

            // RoutingMode and ServerId come from the user's original profile, overriding whatever
            // NormalizeEntry produced for those two properties.
            boostedProfiles.Add(normalized with
            {
                RoutingMode = profile.RoutingMode,
                ServerId = profile.ServerId
            });
        }

        if (boostedProfiles.Count == 0)
        {
            if (settings.ConfiguredGames.Any(profile => profile.IsEnabled))
                warnings.Add("No valid enabled games were found on disk.");

            return new GameBoostBuildResult(null, null, 0, JoinWarnings(warnings));
        }

        // Direct profiles never reach relay selection. They still appear in every returned config
        // through the Build local function's DirectProcessNames and DirectProfileIds.
        var directProfiles = boostedProfiles
            .Where(profile => profile.RoutingMode == GameRoutingMode.Direct)
            .ToArray();
        var serverProfiles = boostedProfiles
            .Where(profile => profile.RoutingMode != GameRoutingMode.Direct)
            .ToList();

        // When every surviving game is direct, no relay work is done. The config carries empty
        // boosted lists, the count is 0 and the main server is returned.
        if (serverProfiles.Count == 0)
        {
            warnings.Add("Selected games are configured to use the direct route.");
            return new GameBoostBuildResult(
                Build([], [], "proxy"),
                mainServer,
                0,
                JoinWarnings(warnings));
        }

        // Merged case-insensitively across profiles. For example, "Game.exe" in one profile and
        // "game.exe" in another count once, giving a process count of 1. Blank profile ids are
        // dropped.
        var processNames = serverProfiles
            .SelectMany(profile => profile.ProcessNames)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var profileIds = serverProfiles
            .Select(profile => profile.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (processNames.Length == 0)
            return new GameBoostBuildResult(null, mainServer, 0, JoinWarnings(warnings));

        var gameServer = await ResolveGameServerAsync(
            mainServer,
            settings,
            serverProfiles,
            warnings,
            cancellationToken);

        // A resolved server whose Id matches the main server's Id, ignoring case, is treated as no
        // separate relay.
        if (gameServer is null || SameServer(gameServer, mainServer))
        {
            warnings.Add("Selected games use the current SRSP relay while Game Boost is enabled.");
            return new GameBoostBuildResult(
                Build(processNames, profileIds, "proxy"),
                mainServer,
                processNames.Length,
                JoinWarnings(warnings));
        }

        if (!allowDedicatedGameBoostServer)
        {
            warnings.Add("A dedicated Game Boost server is not available for this subscription; the current relay is used.");
            return new GameBoostBuildResult(
                Build(processNames, profileIds, "proxy"),
                mainServer,
                processNames.Length,
                JoinWarnings(warnings));
        }

        // Reached only when a different relay was resolved and dedicated relays are allowed. On
        // failure the helper has already added its own warning, so the fallback below adds none.
        var dedicatedCredentials = await TryRequestDedicatedCredentialsAsync(
            gameServer,
            warnings,
            cancellationToken);
        if (dedicatedCredentials is null)
        {
            return new GameBoostBuildResult(
                Build(processNames, profileIds, "proxy"),
                mainServer,
                processNames.Length,
                JoinWarnings(warnings));
        }

        // Success path: the config embeds the separate server and its credentials under the
        // "game-proxy" tag, and the result reports that server instead of the main one.
        warnings.Add($"Selected games use the dedicated SRSP relay {gameServer.Name}.");
        return new GameBoostBuildResult(
            Build(processNames, profileIds, "game-proxy", gameServer, dedicatedCredentials),
            gameServer,
            processNames.Length,
            JoinWarnings(warnings));

        // The local function captures settings and directProfiles, so every return path shares the
        // same adapter flags and direct lists. DirectProcessNames is deduplicated
        // case-insensitively, while DirectProfileIds is copied as is, without filtering blanks or
        // duplicates.
        GameBoostConfig Build(
            string[] processList,
            string[] profileList,
            string routeTag,
            VpnServerEntity? dedicatedServer = null,
            ConnectionCredentials? dedicatedCredentials = null)
        {
            return new GameBoostConfig
            {
                ProcessNames = processList,
                ProfileIds = profileList,
                OutboundTag = routeTag,
                OffloadSteamDownloads = settings.OffloadSteamDownloads,
                AutoGameAdapter = settings.AutoGameAdapter,
                BrowserSecondaryAdapter = settings.BrowserSecondaryAdapter,
                DirectProcessNames = directProfiles
                    .SelectMany(profile => profile.ProcessNames)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                DirectProfileIds = directProfiles
                    .Select(profile => profile.Id)
                    .ToArray(),
                DedicatedServer = dedicatedServer,
                DedicatedCredentials = dedicatedCredentials
            };
        }
    }

    /// <summary>
    /// Precedence: per-game server ids from profiles in Server mode, then ManualServerId in Manual
    /// mode, then timed automatic selection. Conflicting ids, failed lookups, timeouts and errors
    /// all return mainServer after adding a warning, so the shown paths never return null.
    /// </summary>
    private async Task<VpnServerEntity?> ResolveGameServerAsync(
        VpnServerEntity mainServer,
        GameBoostSettings settings,
        IReadOnlyList<GameProfile> boostedProfiles,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        // Only profiles in Server routing mode contribute. Ids are trimmed and compared ignoring
        // case, so " eu-1" and "EU-1" count as one request.
        var requestedServerIds = boostedProfiles
            .Where(profile => profile.RoutingMode == GameRoutingMode.Server)
            .Select(profile => profile.ServerId?.Trim())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (requestedServerIds.Length > 1)
        {
            warnings.Add("Enabled games request different relays; this release keeps them on the current relay.");
            return mainServer;
        }

        // The check above leaves at most one id here, so SingleOrDefault cannot throw.
        var requestedServerId = requestedServerIds.SingleOrDefault();
        if (string.IsNullOrWhiteSpace(requestedServerId) &&
            settings.ServerSelectionMode == GameBoostServerSelectionMode.Manual)
        {
            requestedServerId = settings.ManualServerId?.Trim();
        }

        if (!string.IsNullOrWhiteSpace(requestedServerId))
        {
            // Requesting the main server's own id skips the repository lookup.
            if (string.Equals(requestedServerId, mainServer.Id, StringComparison.OrdinalIgnoreCase))
                return mainServer;

            try
            {
                var selectedServer = await _serverRepository.GetServerByIdAsync(
                    requestedServerId,
                    cancellationToken);
                // An explicit choice must exist, be available and support SRSP. Unlike the
                // automatic path, demo servers are not excluded here.
                if (selectedServer is not null &&
                    selectedServer.IsAvailable() &&
                    selectedServer.HasSrspSupport)
                {
                    return selectedServer;
                }

                warnings.Add("The selected Game Boost relay is unavailable or does not support SRSP; the current relay is used.");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation that did not come from the caller's token is reported as a timeout.
                // The caller's own cancellation is excluded by both filters and propagates.
                warnings.Add("Game Boost relay lookup timed out; the current relay is used.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to resolve manually selected Game Boost server {ServerId}",
                    requestedServerId);
                warnings.Add("The selected Game Boost relay could not be loaded; the current relay is used.");
            }

            return mainServer;
        }

        try
        {
            var servers = await _serverRepository.GetAllServersAsync(cancellationToken);
            // Candidates must be available, support SRSP and not be demo servers. Duplicates by
            // Id, ignoring case, keep the first occurrence.
            var candidates = servers
                .Where(server =>
                    server.IsAvailable() &&
                    server.HasSrspSupport &&
                    !server.IsDemo)
                .GroupBy(server => server.Id, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            if (candidates.Length == 0)
            {
                warnings.Add("No available SRSP relay could be measured for Game Boost; the current relay is used.");
                return mainServer;
            }

            // The linked source stops selection after AutoSelectionBudget or on caller
            // cancellation. Only the budget expiry is caught below as a timeout, and the source is
            // disposed when the try block exits.
            using var selectionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            selectionCts.CancelAfter(AutoSelectionBudget);
            var selection = await _serverSelector.SelectServerAsync(candidates, selectionCts.Token);
            if (selection.Server is not null)
            {
                _logger.LogInformation(
                    "Game Boost selected server {ServerId}: {Reason}",
                    selection.Server.Id,
                    selection.Reason);
                return selection.Server;
            }

            // A selector result without a server falls through to mainServer.
            warnings.Add("Automatic Game Boost relay selection returned no result; the current relay is used.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            warnings.Add("Automatic Game Boost relay selection exceeded 1.5 seconds; the current relay is used.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Automatic Game Boost relay selection failed");
            warnings.Add("Automatic Game Boost relay selection failed; the current relay is used.");
        }

        return mainServer;
    }

    private async Task<ConnectionCredentials?> TryRequestDedicatedCredentialsAsync(
        VpnServerEntity gameServer,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        try
        {
            // Same pattern as relay selection: DedicatedCredentialsBudget bounds the request,
            // while caller cancellation still propagates out of the method.
            using var credentialsCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            credentialsCts.CancelAfter(DedicatedCredentialsBudget);
            var credentials = await _connectionRepository.RequestCredentialsAsync(
                gameServer.Id,
                credentialsCts.Token);

            // Credentials are accepted only if IsValid passes and at least one of Srsp or Vless is
            // present. Null tells BuildAsync to fall back to the main relay.
            if (!credentials.IsValid() || (credentials.Srsp is null && credentials.Vless is null))
            {
                warnings.Add("The dedicated Game Boost relay returned invalid SRSP credentials; the current relay is used.");
                return null;
            }

            return credentials;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only expiry of the 3-second budget lands here, because caller cancellation is
            // filtered out.
            warnings.Add("Dedicated Game Boost credentials exceeded 3 seconds; the current relay is used.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex,
                "Failed to request credentials for dedicated Game Boost server {ServerId}",
                gameServer.Id);
            warnings.Add("Dedicated Game Boost credentials could not be obtained; the current relay is used.");
        }

        return null;
    }

    /// <summary>
    /// Servers are compared by Id alone, ignoring case, so two entity instances with the same Id
    /// count as the same relay.
    /// </summary>
    private static bool SameServer(VpnServerEntity left, VpnServerEntity right)
    {
        return string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for an empty list. Otherwise it joins the non-blank messages with single
    /// spaces, so a list holding only blank messages yields an empty string, not null.
    /// </summary>
    private static string? JoinWarnings(List<string> warnings)
        => warnings.Count == 0 ? null : string.Join(" ", warnings.Where(warning => !string.IsNullOrWhiteSpace(warning)));
}
