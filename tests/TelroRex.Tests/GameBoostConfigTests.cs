/*
 * Builds Game Boost configurations with a real settings provider, API client, relay selector and
 * game discovery service. Each test sets the settings object directly and then checks the returned
 * config and warning text. Game executables are empty files in a per-instance temp folder that
 * Dispose removes, because discovery checks that each configured path exists. The API base URL
 * defaults to a closed loopback port. Only the cancellation test, which passes its own listener's
 * URL, reaches a server.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using TelroRex.Core.Application.Services;
using TelroRex.Core.Domain.Entities;
using TelroRex.Core.Infrastructure.Api;
using TelroRex.Core.Infrastructure.Security;
using TelroRex.Core.Infrastructure.Settings;
using TelroRex.Core.Infrastructure.Windows;
using TelroRex.Services.Networking;

namespace TelroRex.Tests;

/// <summary>
/// GameBoostConfigBuilder as the connect path joins it: the saved Game Boost settings, the game
/// discovery service and the relay selector.
/// </summary>
public sealed class GameBoostConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("telrorex-boost").FullName;
    /// <summary>
    /// Shared by the builder and the test, which replaces its GameBoost section before calling
    /// BuildAsync.
    /// </summary>
    private readonly UserSettingsProvider _settings = new();
    /// <summary>
    /// The main server. The manual-selection test chooses its Id, so no relay list has to be
    /// fetched.
    /// </summary>
    private readonly VpnServerEntity _main = new()
    {
        Id = "se-sto-1", Name = "Stockholm", Location = "Stockholm", CountryCode = "SE", Endpoint = "127.0.0.1",
    };

    public void Dispose() => Directory.Delete(_dir, true);

    private GameBoostConfigBuilder Builder(string baseUrl = "http://127.0.0.1:9")
    {
        // By default the API client points at a closed port: these paths must not reach the backend.
        var api = new VpnApiService(new ApiHttpClient(Options.Create(new VpnApiOptions { BaseUrl = baseUrl }),
            new SecureTokenStorage(_dir), new AuthRefreshCoordinator(), NullLogger<ApiHttpClient>.Instance), NullLogger<VpnApiService>.Instance);
        // The single VpnApiService instance fills two constructor parameters.
        return new GameBoostConfigBuilder(_settings, api, api,
            new GameServerSelector(new TcpPingService(), NullLogger<GameServerSelector>.Instance),
            new GameDiscoveryService(), NullLogger<GameBoostConfigBuilder>.Instance);
    }

    /// <summary>
    /// Writes an empty file so the profile points at a path that exists. The display name is the
    /// bare file name, which the warning messages quote.
    /// </summary>
    private GameProfile Game(string exe, bool enabled)
    {
        var path = Path.Combine(_dir, exe);
        File.WriteAllText(path, "");
        return new GameProfile { DisplayName = exe, PrimaryExePath = path, IsEnabled = enabled };
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Off_gives_no_config_whether_or_not_a_game_is_enabled(bool gameEnabled)
    {
        _settings.GameBoost = new GameBoostSettings { Enabled = false, ConfiguredGames = [Game("game.exe", gameEnabled)] };

        // The credentials are valid for an hour, so expiry plays no part in the outcome.
        var result = await Builder().BuildAsync(_main, new ConnectionCredentials { ExpiresAt = DateTime.UtcNow.AddHours(1) });

        Assert.Null(result.Config);
    }

    [Fact]
    public async Task Cancelling_while_the_relays_are_fetched_for_automatic_selection_cancels_the_build()
    {
        // A listener that never answers keeps the server list request open until the caller cancels.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        _settings.GameBoost = new GameBoostSettings
        {
            Enabled = true, ServerSelectionMode = GameBoostServerSelectionMode.Auto, ConfiguredGames = [Game("cs2.exe", true)],
        };
        // After 300 ms the token cancels. ThrowsAnyAsync also accepts subtypes such as
        // TaskCanceledException.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Builder($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}").BuildAsync(
                _main, new ConnectionCredentials { ExpiresAt = DateTime.UtcNow.AddHours(1) }, cancellationToken: cts.Token));
    }

    [Fact]
    public async Task On_routes_the_enabled_games_that_exist_and_skips_the_rest()
    {
        // Created and then deleted, so this profile is enabled but its executable no longer
        // exists.
        var missing = Game("gone.exe", true);
        File.Delete(missing.PrimaryExePath!);
        _settings.GameBoost = new GameBoostSettings
        {
            Enabled = true,
            ServerSelectionMode = GameBoostServerSelectionMode.Manual,
            ManualServerId = _main.Id,
            ConfiguredGames = [Game("cs2.exe", true), Game("off.exe", false), Game("chrome.exe", true), missing],
        };

        var result = await Builder().BuildAsync(_main, new ConnectionCredentials { ExpiresAt = DateTime.UtcNow.AddHours(1) });

        // Only cs2.exe remains: off.exe is disabled, gone.exe is missing, and chrome.exe is
        // dropped as a non-game entry.
        Assert.Equal(["cs2.exe"], result.Config!.ProcessNames);
        // Manually selecting the main server puts the games on the proxy outbound.
        Assert.Equal("proxy", result.Config.OutboundTag);
        Assert.Contains("Skipped missing game: gone.exe", result.WarningMessage);
        Assert.Contains("Skipped non-game entry: chrome.exe", result.WarningMessage);
    }
}
