/*
 * Tests update checking, downloading and installing against a local HTTP server. The server is an
 * UpdateServer over a temporary folder holding two packages: a random 300,000-byte package for
 * this process's runtime identifier and a 3-byte package for the other Windows architecture. The
 * constructor starts the server and points APPSPHERE_UPDATE_URL at its manifest, and Dispose
 * undoes both. UpdateService.CheckAsync uses that variable to find the package for this runtime,
 * and the later tests hand that package to the default download path, to UpdateDownloader with a
 * chosen handler, or to the installer.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AppSphere.Tests;

// All tests that set the process-wide APPSPHERE_UPDATE_URL live in this class, so they never run in
// parallel. Each one gets its own stand-in server over its own temporary folder.
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Gives for example "win-x64" or "win-arm64" from the lower-cased Architecture value.
    /// </summary>
    private static readonly string Rid =
        "win-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
    private readonly string _dir = Directory.CreateTempSubdirectory("appsphere-update-").FullName;
    /// <summary>
    /// Random bytes, so the downloaded file can only match by actually being transferred.
    /// </summary>
    private readonly byte[] _archive = RandomNumberGenerator.GetBytes(300_000);
    private readonly UpdateServer _server;

    public UpdateTests()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "server")).FullName;
        File.WriteAllBytes(Path.Combine(folder, $"AppSphere-99.0.0-{Rid}.zip"), _archive);
        // A package for the other architecture that the check must not pick.
        File.WriteAllBytes(Path.Combine(folder,
            $"AppSphere-99.0.0-{(Rid == "win-x64" ? "win-arm64" : "win-x64")}.zip"), [1, 2, 3]);
        // Binding port 0 lets the system pick a free port, and stopping the probe frees it for the
        // server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new UpdateServer(folder, port);
        Environment.SetEnvironmentVariable("APPSPHERE_UPDATE_URL", _server.ManifestUrl);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("APPSPHERE_UPDATE_URL", null);
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task CheckFindsTheNewerPackageForThisRid()
    {
        var result = await UpdateService.CheckAsync();

        Assert.True(result.IsUpdateAvailable);
        Assert.Equal(new Version(99, 0, 0), result.AvailableVersion);
        Assert.Equal(Rid, result.Package!.Rid);
        Assert.Equal(_archive.Length, result.Package.Size);
    }

    [Fact]
    public async Task DownloadFetchesAndVerifiesThePackage()
    {
        var package = (await UpdateService.CheckAsync()).Package!;

        // Uses the default download location. The cleanup removes the archive and its .lock file,
        // then deletes the download folder and the app root only if they are left empty.
        var archive = await UpdateService.DownloadAsync(package);
        try
        {
            Assert.Equal(_archive, File.ReadAllBytes(archive));
        }
        finally
        {
            File.Delete(archive);
            File.Delete(Path.ChangeExtension(archive, ".lock"));
            foreach (var directory in new[] { Path.GetDirectoryName(archive)!, AppRepository.RootDirectory })
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    Directory.Delete(directory);
        }
    }

    [Fact]
    public async Task DownloadResumesAnInterruptedTransferWithARangedRequest()
    {
        var package = (await UpdateService.CheckAsync()).Package!;
        using var handler = new BodyCutHalfwayOnce();
        // A zero retry delay makes the resume happen immediately.
        var downloader = new UpdateDownloader(Path.Combine(_dir, "download"), handler,
            new UpdateDownloadOptions { RetryDelay = TimeSpan.Zero });

        var archive = await downloader.DownloadAsync(package);

        Assert.Equal(_archive, File.ReadAllBytes(archive));
        // The first request is answered with 200 and the retry with 206 for the remaining bytes.
        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.PartialContent], handler.Statuses);
    }

    [Fact]
    public async Task DownloaderGivenAnHttpClientHandlerServesASecondDownload()
    {
        var package = (await UpdateService.CheckAsync()).Package!;
        using var handler = new HttpClientHandler();
        // The same handler is used for two downloads in a row.
        var downloader = new UpdateDownloader(Path.Combine(_dir, "download"), handler);
        await downloader.DownloadAsync(package);

        var archive = await downloader.DownloadAsync(package);

        Assert.Equal(_archive, File.ReadAllBytes(archive));
    }

    [Fact]
    public async Task DownloadRefusesAPackageWhoseHashDoesNotMatch()
    {
        var package = (await UpdateService.CheckAsync()).Package!;
        package.Sha256 = new string('0', 64);
        var directory = Path.Combine(_dir, "download");

        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateDownloader(directory).DownloadAsync(package));
        // After the refusal, neither the finished .zip nor a .part file is left behind.
        Assert.DoesNotContain(Directory.GetFiles(directory), f => f.EndsWith(".zip") || f.EndsWith(".part"));
    }

    [Fact]
    public void InstallerRefusesAParentEntryBeforeWritingAnything()
    {
        var archive = Path.Combine(_dir, "bad.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            // One entry named like the running executable and one entry that climbs to the parent
            // folder.
            zip.CreateEntry(Path.GetFileName(Environment.ProcessPath!));
            zip.CreateEntry("../outside.txt");
        }
        var updates = Path.Combine(AppRepository.RootDirectory, "Updates");
        string[] Snapshot() => Directory.Exists(updates) ?
            Directory.GetFileSystemEntries(updates, "*", SearchOption.AllDirectories) : [];
        var before = Snapshot();

        Assert.Throws<InvalidDataException>(() =>
            UpdateService.LaunchInstaller(archive, new UpdatePackage { Rid = Rid }));
        // The Updates folder looks the same before and after the refused install.
        Assert.Equal(before, Snapshot());
    }

    /// <summary>
    /// Ends the first response body halfway while its Content-Length still announces the whole
    /// package, as a dropped connection would.
    /// </summary>
    private sealed class BodyCutHalfwayOnce() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Records the status of each response in the order received.
        /// </summary>
        public List<HttpStatusCode> Statuses { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            Statuses.Add(response.StatusCode);
            // Only the first response is cut: for the 300,000-byte package, 150,000 bytes arrive
            // while Content-Length still announces 300,000.
            if (Statuses.Count == 1)
            {
                var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                response.Content = new ByteArrayContent(body, 0, body.Length / 2)
                {
                    Headers = { ContentLength = body.Length }
                };
            }
            return response;
        }
    }
}
