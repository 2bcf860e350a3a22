using TelroRex.Core.Application.Ports;
using TelroRex.Core.Infrastructure.Direct;

namespace TelroRex.Tests;

/// <summary>
/// Direct mode and its checks through the real runtime, backends and child processes, with the
/// valredor-direct stand-in (stubs/DirectHelper) as the helper.
/// </summary>
public sealed class DirectModeTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("direct-tests").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>
    /// The stand-in as the solution build leaves it, in the configuration the tests were built in.
    /// </summary>
    private static DirectRuntime HelperRuntime()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = output;
        while (!File.Exists(Path.Combine(root.FullName, "TelroRex.slnx"))) root = root.Parent!;
        return new DirectRuntime(Path.Combine(root.FullName, "stubs", "DirectHelper", "bin", output.Parent!.Name, output.Name));
    }

    private DirectModeService Service(DirectRuntime runtime) =>
        new(runtime, new WindowsDirectBackend(), Path.Combine(_temp, "session"));

    [Fact]
    public async Task Direct_mode_starts_runs_reloads_and_stops()
    {
        using var service = Service(HelperRuntime());
        var states = new List<DirectModeState>();
        service.Changed += (_, _) => states.Add(service.Snapshot.State);

        await service.StartAsync(new DirectOptions { Profile = DirectProfile.Gentle });
        Assert.Equal(DirectModeState.Running, service.Snapshot.State);
        Assert.True(service.IsActive);
        Assert.Equal("discord.com", File.ReadLines(Path.Combine(_temp, "session", "domains.txt")).First());

        var reloaded = new DirectOptions { Profile = DirectProfile.Compatibility, Domains = "example.org" };
        await service.ReloadAsync(reloaded);
        Assert.Equal(DirectModeState.Running, service.Snapshot.State);
        Assert.Equal(reloaded, service.Options);
        Assert.Equal("example.org\n", File.ReadAllText(Path.Combine(_temp, "session", "domains.txt")));

        await service.StopAsync();
        Assert.False(service.IsActive);
        Assert.Equal([DirectModeState.Starting, DirectModeState.Running, DirectModeState.Stopping, DirectModeState.Stopped], states);
    }

    [Fact]
    public async Task A_bad_domain_list_is_refused_and_nothing_starts()
    {
        using var service = Service(HelperRuntime());
        var error = await Assert.ThrowsAsync<DirectModeException>(() =>
            service.StartAsync(new DirectOptions { Domains = "youtube.com\nnot a domain" }));
        Assert.Equal("invalid_domains", error.Code);
        Assert.Equal(DirectModeState.Stopped, service.Snapshot.State);
    }

    [Fact]
    public async Task A_helper_that_exits_at_start_ends_faulted()
    {
        // A helper in its own runtime directory that exits at once, before any ready signal.
        var runtime = Directory.CreateDirectory(Path.Combine(_temp, "runtime")).FullName;
        var helper = Path.Combine(runtime, DirectRuntime.HelperFileName);
        File.WriteAllText(helper, "#!/bin/sh\nexit 3\n");
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var service = Service(new DirectRuntime(runtime));

        var error = await Assert.ThrowsAsync<DirectModeException>(() => service.StartAsync(new DirectOptions()));
        Assert.Equal("engine_start_failed", error.Code);
        Assert.Equal(new DirectModeSnapshot(DirectModeState.Faulted, "engine_start_failed"), service.Snapshot);
        Assert.False(service.IsActive);
    }
}
