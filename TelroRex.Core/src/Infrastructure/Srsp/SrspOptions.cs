namespace TelroRex.Core.Infrastructure.Srsp;

/// <summary>
/// Settings of the SRSP engine, section "Srsp" of appsettings.json.
/// </summary>
public sealed class SrspOptions
{
    /// <summary>
    /// Path of the srsp_client daemon; a .dll path is started through the dotnet host.
    /// </summary>
    public string DaemonPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "srsp", OperatingSystem.IsWindows() ? "srsp_client.exe" : "srsp_client");

    /// <summary>
    /// Control pipe name; null keeps the daemon's default (<see cref="SrspControlPipeClient.DefaultPipeName"/>).
    /// </summary>
    public string? PipeName { get; set; }

    /// <summary>
    /// URL fetched through <c>mixed_listen</c> to check that the session carries traffic.
    /// </summary>
    public string StartupProbeUrl { get; set; } = "https://www.gstatic.com/generate_204";

    public int MixedInboundPort { get; set; } = SrspTomlWriter.DefaultMixedInboundPort;

    /// <summary>
    /// Folder that holds the session's client.toml.
    /// </summary>
    public string WorkDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelroRex", "srsp");
}
