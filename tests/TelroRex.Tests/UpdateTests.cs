/*
 * Runs the update flow end to end against a local backend started by BackendStub, which serves a
 * random 300,000-byte installer. WebsiteUpdateMetadataService reads the version metadata from that
 * backend, and UpdateDownloadService fetches the file and checks it against the checksum and size
 * that the metadata gives. xUnit creates a new instance for each test and calls InitializeAsync
 * before it and DisposeAsync after it. As a result, each test gets its own installer file and
 * backend. The tests cover version comparison, resuming after a cancellation, refusing a bad
 * checksum, a host that never answers, and resolving a relative link.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using TelroRex.Core.Infrastructure.Updates;
using TelroRex.Stubs.Backend;

namespace TelroRex.Tests;

/// <summary>The update check and download against the backend stand-in's /api/download.</summary>
public sealed class UpdateTests : IAsyncLifetime
{
    /// <summary>
    /// The name is unique for each instance, so tests running in parallel never share an installer
    /// file.
    /// </summary>
    private readonly string _installer = Path.Combine(Path.GetTempPath(), $"TelroRexSetup-{Guid.NewGuid():N}.exe");
    /// <summary>
    /// 300,000 bytes is large enough that cancelling after 100,000 leaves a real partial download.
    /// </summary>
    private readonly byte[] _bytes = new byte[300_000];
    private BackendStub _backend = null!;
    private WebsiteUpdateMetadataService _metadata = null!;
    private UpdateDownloadService _download = null!;
    private readonly IHttpClientFactory _http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    public async Task InitializeAsync()
    {
        // The content is random, and the first two bytes are then set to the MZ signature that
        // Windows executables begin with.
        Random.Shared.NextBytes(_bytes);
        (_bytes[0], _bytes[1]) = ((byte)'M', (byte)'Z');
        await File.WriteAllBytesAsync(_installer, _bytes);
        // Port 0 lets the operating system pick a free port, and the chosen address is then read
        // from BaseUrl.
        _backend = await BackendStub.StartAsync("http://127.0.0.1:0");
        _backend.SetInstaller(_installer, "2.1.0", "Faster connects");
        _metadata = new WebsiteUpdateMetadataService(_http, NullLogger<WebsiteUpdateMetadataService>.Instance, _backend.BaseUrl);
        _download = new UpdateDownloadService(_http, NullLogger<UpdateDownloadService>.Instance);
    }

    public async Task DisposeAsync()
    {
        _download.CleanupDownload(_installer);
        await _backend.DisposeAsync();
        File.Delete(_installer);
    }

    [Fact]
    public async Task A_newer_version_is_found_and_downloaded_with_its_checksum_verified()
    {
        var update = await _metadata.CheckForUpdateAsync("1.0.0");

        Assert.True(update.HasUpdate);
        // The reported FileSize must equal the exact byte count of the installer.
        Assert.Equal(("2.1.0", "Faster connects", 300_000L), (update.LatestVersion, update.ReleaseNotes, update.FileSize));
        var path = await _download.DownloadUpdateAsync(update.DownloadUrl!, update.Checksum!, update.FileSize);
        Assert.Equal(_bytes, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task An_interrupted_download_resumes_where_it_stopped()
    {
        var update = await _metadata.CheckForUpdateAsync("1.0.0");
        using var cts = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _download.DownloadUpdateAsync(
            update.DownloadUrl!, update.Checksum!, update.FileSize, new Progress(p => { if (p.Item1 > 100_000) cts.Cancel(); }), cts.Token));
        Assert.True(_download.HasPartialDownload(update.DownloadUrl!));

        var reports = new List<long>();
        // This second call has no cancellation, so it must finish from the kept partial file.
        var path = await _download.DownloadUpdateAsync(update.DownloadUrl!, update.Checksum!, update.FileSize, new Progress(p => reports.Add(p.Item1)));

        // A restart's first chunk is at most 80 KB; a resume starts past the 100 KB already kept.
        Assert.True(reports[0] > 100_000);
        Assert.Equal(_bytes, await File.ReadAllBytesAsync(path));
    }

    [Fact]
    public async Task A_wrong_checksum_is_refused_and_the_file_removed()
    {
        var update = await _metadata.CheckForUpdateAsync("1.0.0");

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _download.DownloadUpdateAsync(update.DownloadUrl!, "sha256:" + new string('0', 64), update.FileSize));

        // After a refusal, neither the partial state nor the finished file may remain.
        Assert.False(_download.HasPartialDownload(update.DownloadUrl!));
        var updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreDor", "Updates");
        Assert.False(File.Exists(Path.Combine(updates, Path.GetFileName(_installer))));
    }

    [Fact]
    public async Task The_same_or_an_older_version_is_up_to_date()
    {
        // Both an equal local version and a newer local version count as up to date.
        Assert.False((await _metadata.CheckForUpdateAsync("2.1.0")).HasUpdate);
        Assert.False((await _metadata.CheckForUpdateAsync("3.0.0")).HasUpdate);
    }

    [Fact]
    public async Task A_site_that_does_not_answer_within_the_timeout_gives_no_update()
    {
        // The listener accepts connections but never sends a reply, so the request can only end by
        // timing out.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var metadata = new WebsiteUpdateMetadataService(_http, NullLogger<WebsiteUpdateMetadataService>.Instance,
            $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");

        Assert.False((await metadata.CheckForUpdateAsync("1.0.0")).HasUpdate);
    }

    [Fact]
    public void A_relative_download_link_resolves_under_the_sites_path()
    {
        var metadata = WebsiteUpdateMetadataParser.Parse("""{"version":"2.1.0","downloadUrl":"download/Setup.exe"}""", "https://site.test/app");

        Assert.Equal("https://site.test/app/download/Setup.exe", metadata?.DownloadUrl);
    }

    /// <summary>
    /// Reports run synchronously on the thread that reports, unlike System.Progress&lt;T&gt;, which
    /// posts them. This lets the cancellation act at once and fills the list before the assertions
    /// read it.
    /// </summary>
    private sealed class Progress(Action<(long, long)> report) : IProgress<(long bytesReceived, long totalBytes)>
    {
        public void Report((long bytesReceived, long totalBytes) value) => report(value);
    }
}
