/*
 * Holds the data for an update check: a manifest with release notes and a package per runtime id,
 * and a result type that decides whether an update is available.
 */
using System.Net.Http;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace AppSphere;

public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; }
    public string Version { get; set; } = "";
    public string Title { get; set; } = "AppSphere 更新";
    public string PublishedAtUtc { get; set; } = "";
    public List<string> ReleaseNotes { get; set; } = [];
    public List<UpdatePackage> Packages { get; set; } = [];
}

public sealed class UpdatePackage
{
    public string Rid { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class UpdateCheckResult
{
    public UpdateManifest? Manifest { get; set; }
    public UpdatePackage? Package { get; set; }
    public Version CurrentVersion { get; set; } = new(0, 0);
    public Version? AvailableVersion { get; set; }
    /// <summary>
    /// All three values must be set and the available version must be strictly greater: 1.5 over
    /// 1.4 is true, and 1.4 over 1.4 is false.
    /// </summary>
    public bool IsUpdateAvailable => Manifest is not null && Package is not null && AvailableVersion is not null && AvailableVersion > CurrentVersion;
}
