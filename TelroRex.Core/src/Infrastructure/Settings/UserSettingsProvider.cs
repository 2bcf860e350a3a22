using System.Text.Json;
using System.Text.Json.Serialization;
using TelroRex.Core.Application.Ports;
using TelroRex.Core.Domain.Entities;

namespace TelroRex.Core.Infrastructure.Settings;

/// <summary>
/// The user's settings in settings.json under local app data (TelroRex), written by Save().
/// </summary>
public sealed class UserSettingsProvider : IUserSettingsProvider
{
    private const string FileName = "settings.json";
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private string _directory = DefaultDirectory;

    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroRex");

    public bool KillSwitchEnabled { get; set; }
    public bool AutoConnectOnUntrustedWifi { get; set; }
    public bool AutoConnectOnStartup { get; set; }
    public string? LastSelectedServerId { get; set; }
    public bool ProxyYouTube { get; set; }
    public bool ProxyTwitch { get; set; }
    public bool ProxySteam { get; set; }
    public bool ProxyBattleNet { get; set; }
    public ProxyModePolicy ProxyModePolicy { get; set; }
    public ConnectionMode ConnectionMode { get; set; } = ConnectionMode.Vpn;
    public IReadOnlyList<string> ProxyDomains { get; set; } = [];
    public GameBoostSettings GameBoost { get; set; } = new();
    public GameBoostRuntimeState GameBoostRuntimeState { get; set; } = new();
    public ShoppingBoostSettings ShoppingBoost { get; set; } = new();
    public KimiRouteSettings KimiRoute { get; set; } = new();
    public bool SessionRotation { get; set; }
    public bool StableConnection { get; set; }
    public bool AdblockEnabled { get; set; }
    public bool DnsShieldEnabled { get; set; }
    public SmartModeRemoteConfig SmartModeRemoteConfig { get; set; } = new();

    /// <summary>
    /// Reads settings.json from the folder (local app data by default); a missing or unreadable
    /// file gives the defaults.
    /// </summary>
    public static UserSettingsProvider Load(string? directory = null)
    {
        directory ??= DefaultDirectory;
        UserSettingsProvider? settings = null;
        try
        {
            var path = Path.Combine(directory, FileName);
            if (File.Exists(path))
                settings = JsonSerializer.Deserialize<UserSettingsProvider>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Broken settings fall back to the defaults; the next Save writes them again.
        }

        settings ??= new UserSettingsProvider();
        settings._directory = directory;
        return settings;
    }

    public void Save()
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, FileName);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
