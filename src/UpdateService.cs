/*
 * Entry points of the update job. CheckAsync reads the manifest from the address built into the
 * assembly (the UpdateManifestUrl property of the project file) or from the APPSPHERE_UPDATE_URL
 * environment variable, through UpdateDownloader's client and redirect rules, and picks the
 * package for this process's rid. DownloadAsync hands the package to UpdateDownloader over
 * <RootDirectory>/Updates, and LaunchInstaller hands the verified archive to UpdateInstaller.
 */
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace AppSphere;

public static class UpdateService
{
    /// <summary>
    /// Checked after each chunk is written, so a manifest of exactly 1,048,576 bytes is accepted,
    /// and a larger one is rejected once the buffered copy passes that size.
    /// </summary>
    private const int MaxManifestSize = 1024 * 1024;

    public static async Task<UpdateCheckResult> CheckAsync()
    {
        var assembly = typeof(UpdateService).Assembly;
        // The environment variable wins over the built-in address; an empty or whitespace-only
        // value counts as unset and falls back to the assembly metadata.
        var address = Environment.GetEnvironmentVariable("APPSPHERE_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(address))
            address = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "UpdateManifestUrl")?.Value;
        if (string.IsNullOrWhiteSpace(address))
            throw new InvalidOperationException("此版本没有配置更新地址；可以用环境变量 APPSPHERE_UPDATE_URL 指定更新清单地址。");
        var uri = UpdateDownloader.ValidateUri(address, "更新清单");

        using var client = UpdateDownloader.CreateClient();
        // A single 30-second token covers the request and the whole body read, so a slow trickle
        // of bytes times out just as a silent server does.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var json = new MemoryStream();
        try
        {
            using var response = await UpdateDownloader.SendSafeGetAsync(client, uri, 0, timeout.Token)
                .ConfigureAwait(false);
            // Only 200 is accepted; any other status that reaches this point fails before the body
            // is read.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new InvalidDataException($"更新服务器返回 HTTP {(int)response.StatusCode}。");
            using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            var buffer = new byte[81920];
            int count;
            while ((count = await stream.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
            {
                json.Write(buffer, 0, count);
                if (json.Length > MaxManifestSize)
                    throw new InvalidDataException("更新清单过大，已停止读取。");
            }
        }
        catch (OperationCanceledException)
        {
            // Any cancellation here can only come from the timeout token, so it is reported as a
            // timeout.
            throw new TimeoutException("连接更新服务器超时。");
        }

        UpdateManifest? manifest;
        try
        {
            // Web defaults match camelCase names without regard to case, so "schemaVersion" fills
            // SchemaVersion.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json.ToArray(),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("更新清单格式无效。", ex);
        }
        // Version.TryParse needs at least two parts: "1.2.0" and "1.2" pass, but "1" fails the
        // check.
        if (manifest is null || manifest.SchemaVersion != 1 || manifest.Packages is null ||
            !Version.TryParse(manifest.Version, out var available))
            throw new InvalidDataException("更新清单格式无效或版本不受支持。");

        // An architecture not listed gives "", so only a package whose Rid is empty could match
        // it.
        var rid = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "win-x64",
            Architecture.Arm64 => "win-arm64",
            Architecture.X86 => "win-x86",
            _ => ""
        };
        // The first matching entry wins when a rid appears twice; p?.Rid lets null entries in the
        // list pass over.
        var package = manifest.Packages.FirstOrDefault(p =>
            string.Equals(p?.Rid, rid, StringComparison.OrdinalIgnoreCase));
        // A missing package still returns a result, so the caller sees the available version with
        // Package left null.
        if (package is not null)
            UpdateDownloader.ValidatePackage(package);
        return new UpdateCheckResult
        {
            Manifest = manifest,
            Package = package,
            CurrentVersion = assembly.GetName().Version ?? new Version(0, 0),
            AvailableVersion = available
        };
    }

    public static Task<string> DownloadAsync(UpdatePackage package, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default, IProgress<string>? status = null) =>
        new UpdateDownloader(Path.Combine(AppRepository.RootDirectory, "Updates"))
            .DownloadAsync(package, progress, cancellationToken, status);

    public static void LaunchInstaller(string archive, UpdatePackage package) =>
        UpdateInstaller.Launch(archive, package);
}
