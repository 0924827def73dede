/*
 * Stands in for the update server, for local runs and the tests: an HttpListener on 127.0.0.1
 * that serves /manifest.json and the package archives of one folder. Archives are named
 * AppSphere-<version>-<rid>.zip (for example AppSphere-1.2.0-win-x64.zip); the manifest lists the
 * highest version found, with one package per rid of that version: its size and SHA-256 computed
 * from the bytes and a URL on this server. Archive requests honour a single Range (206 with
 * Content-Range).
 * Start: dotnet run --project stubs/UpdateServer -- <folder> [port]   (defaults: ".", 8787)
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AppSphere;

/// <summary>
/// The constructor starts the listener and runs the request loop in the background. Dispose closes
/// the listener, after which the loop's wait for a request fails and the loop returns. Each request
/// rescans the folder, so archives added or removed are seen at once, and a manifest request hashes
/// every archive of the newest version again. With no matching archive, Max gives null and the
/// manifest reports version "0.0" with an empty package list. A malformed Range, or one starting
/// past the end, gets 416 with the full length.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    private static readonly Regex ArchiveName =
        new(@"^AppSphere-(\d+(?:\.\d+){1,3})-(win-[a-z0-9]+)\.zip$", RegexOptions.IgnoreCase);
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly string _prefix;

    public UpdateServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        _prefix = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string ManifestUrl => _prefix + "manifest.json";

    public static void Main(string[] args)
    {
        using var server = new UpdateServer(args.Length > 0 ? args[0] : ".",
            args.Length > 1 ? int.Parse(args[1]) : 8787);
        Console.WriteLine("APPSPHERE_UPDATE_URL=" + server.ManifestUrl);
        Console.WriteLine("按 Enter 停止。");
        Console.ReadLine();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            var response = context.Response;
            try
            {
                var name = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
                var archives = Directory.EnumerateFiles(_folder).Select(Path.GetFileName)
                    .Select(file => (File: file!, Match: ArchiveName.Match(file!)))
                    .Where(a => a.Match.Success).ToList();
                if (name == "manifest.json")
                {
                    var latest = archives.Select(a => Version.Parse(a.Match.Groups[1].Value)).Max();
                    var packages = archives.Where(a => Version.Parse(a.Match.Groups[1].Value) == latest)
                        .Select(a => new
                        {
                            rid = a.Match.Groups[2].Value,
                            url = _prefix + Uri.EscapeDataString(a.File),
                            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(_folder, a.File)))),
                            size = new FileInfo(Path.Combine(_folder, a.File)).Length
                        });
                    var json = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        schemaVersion = 1,
                        version = latest?.ToString() ?? "0.0",
                        title = "AppSphere 更新（本机替身服务器）",
                        publishedAtUtc = DateTime.UtcNow.ToString("O"),
                        releaseNotes = new[] { "由本机替身更新服务器提供。" },
                        packages
                    });
                    response.ContentType = "application/json";
                    response.ContentLength64 = json.Length;
                    await response.OutputStream.WriteAsync(json);
                }
                else if (archives.Any(a => a.File == name))
                {
                    await SendArchiveAsync(context, Path.Combine(_folder, name));
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception ex) when (ex is IOException or HttpListenerException)
            {
                // The client went away or the folder changed; the next request is served as usual.
            }
            finally
            {
                try { response.Close(); } catch (HttpListenerException) { }
            }
        }
    }

    private static async Task SendArchiveAsync(HttpListenerContext context, string path)
    {
        var response = context.Response;
        using var file = File.OpenRead(path);
        long from = 0, to = file.Length - 1;
        var header = context.Request.Headers["Range"];
        if (header is not null)
        {
            var range = RangeHeaderValue.TryParse(header, out var parsed) && parsed.Unit == "bytes" &&
                parsed.Ranges.Count == 1 ? parsed.Ranges.First() : null;
            if (range?.From is not long start || start >= file.Length)
            {
                response.StatusCode = 416;
                response.AddHeader("Content-Range", $"bytes */{file.Length}");
                return;
            }
            from = start;
            to = Math.Min(range.To ?? to, to);
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {from}-{to}/{file.Length}");
        }
        response.ContentType = "application/zip";
        response.ContentLength64 = to - from + 1;
        file.Position = from;
        var buffer = new byte[81920];
        for (var left = to - from + 1; left > 0;)
        {
            var count = (int)Math.Min(buffer.Length, left);
            await file.ReadExactlyAsync(buffer.AsMemory(0, count));
            await response.OutputStream.WriteAsync(buffer.AsMemory(0, count));
            left -= count;
        }
    }
}
