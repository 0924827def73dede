using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace AppSphere;

public sealed class DropPayload
{
    public string[] Files { get; }
    public string? WebUrl { get; }
    public DropPayload(string[] files, string? webUrl = null)
    {
        Files = (string[])files.Clone();
        WebUrl = webUrl;
    }
}

public sealed class PreparedDrop
{
    internal List<LauncherItem> Candidates { get; } = new();
    public int Invalid { get; internal set; }
    public int Count => Candidates.Count;
    internal bool Committed { get; set; }
}

public sealed class DropImportResult
{
    public DropImportResult(int added, int duplicate, int invalid) =>
        (Added, Duplicate, Invalid) = (added, duplicate, invalid);
    public int Added { get; }
    public int Duplicate { get; }
    public int Invalid { get; }
    public string Message =>
        (Added > 0 ? $"已添加 {Added} 项，可撤销" : "没有添加新项目") +
        (Duplicate > 0 ? $" · 已存在 {Duplicate} 项" : "") +
        (Invalid > 0 ? $" · 无效或不支持 {Invalid} 项" : "");
}

public sealed class DropImportService
{
    private readonly AppRepository repository;
    public const int MaxDropFiles = 128;

    public DropImportService(AppRepository repository) => this.repository = repository;

    public static DropPayload? ReadPayload(System.Windows.IDataObject data)
    {
        try
        {
            if (data.GetDataPresent(DataFormats.FileDrop, false))
            {
                var files = data.GetData(DataFormats.FileDrop, false) as string[];
                if (files == null || files.Length == 0 ||
                    files.Length > MaxDropFiles || files.Any(p => string.IsNullOrWhiteSpace(p) || p.Length > 32767))
                    return null;
                return new DropPayload(files);
            }
            var text = data.GetDataPresent(DataFormats.UnicodeText)
                ? data.GetData(DataFormats.UnicodeText) as string
                : data.GetDataPresent(DataFormats.Text)
                    ? data.GetData(DataFormats.Text) as string : null;
            return TryWebUrl(text, out var url) ? new DropPayload(Array.Empty<string>(), url) : null;
        }
        catch
        {
            return null;
        }
    }

    public Task<PreparedDrop> PrepareAsync(DropPayload payload)
    {
        if (payload.Files.Length > MaxDropFiles)
            throw new ArgumentException("每次最多拖入 128 项。");
        var files = (string[])payload.Files.Clone();
        var webUrl = payload.WebUrl;
        var completion = new TaskCompletionSource<PreparedDrop>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new System.Threading.Thread(() =>
        {
            try
            {
                var scratch = new AppRepository(repository.StorageDirectory);
                var service = new LauncherItemService(scratch);
                var prepared = new PreparedDrop();
                foreach (var file in files)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(file) || file.Length > 32767 || !Path.IsPathRooted(file))
                        {
                            prepared.Invalid++;
                            continue;
                        }
                        var path = Path.GetFullPath(file);
                        LauncherItem? candidate;
                        if (Directory.Exists(path))
                        {
                            var before = scratch.Data.Items.Count;
                            if (service.AddFolder(path))
                                candidate = scratch.Data.Items[before];
                            else
                                candidate = prepared.Candidates.FirstOrDefault(x => SameSource(x.SourcePath, path));
                        }
                        else
                        {
                            var extension = Path.GetExtension(path);
                            if ((extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase) ||
                                 extension.Equals(".url", StringComparison.OrdinalIgnoreCase)) &&
                                new FileInfo(path).Length > 1024 * 1024)
                            {
                                prepared.Invalid++;
                                continue;
                            }
                            candidate = service.CreateFromFile(path);
                        }
                        if (candidate == null)
                            prepared.Invalid++;
                        else
                            prepared.Candidates.Add(candidate);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
                    {
                        prepared.Invalid++;
                    }
                }
                if (webUrl != null)
                {
                    if (TryWebUrl(webUrl, out var url))
                    {
                        var uri = new Uri(url);
                        prepared.Candidates.Add(new LauncherItem
                        {
                            Name = uri.Host, Kind = LauncherItemKind.Url,
                            SourcePath = url, Target = url
                        });
                    }
                    else
                    {
                        prepared.Invalid++;
                    }
                }
                completion.SetResult(prepared);
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        })
        { IsBackground = true, Name = "AppSphere drag import" };
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    public DropImportResult Commit(PreparedDrop prepared)
    {
        if (prepared.Committed) throw new InvalidOperationException("这批项目已经处理过。");
        var added = 0;
        var duplicates = 0;
        lock (repository.SyncRoot)
        {
            var originalPages = repository.Data.Pages.ToList();
            var addedIds = new HashSet<Guid>();
            try
            {
                foreach (var candidate in prepared.Candidates)
                {
                    if (repository.Data.Items.Any(existing => IsDuplicate(existing, candidate)))
                    {
                        duplicates++;
                        continue;
                    }
                    repository.EnsurePages();
                    var page = repository.Data.Pages[^1];
                    var count = repository.Data.Items.Count(x => x.PageId == page.Id && !x.FolderId.HasValue)
                        + repository.Data.Folders.Count(x => x.PageId == page.Id);
                    if (count >= 35)
                    {
                        page = new LauncherPage { Name = $"第 {repository.Data.Pages.Count + 1} 页", Order = repository.Data.Pages.Count };
                        repository.Data.Pages.Add(page);
                        count = 0;
                    }
                    candidate.PageId = page.Id;
                    candidate.FolderId = null;
                    candidate.Position = count;
                    repository.Data.Items.Add(candidate);
                    addedIds.Add(candidate.Id);
                    added++;
                }
                if (added > 0) repository.Save();
                prepared.Committed = true;
            }
            catch
            {
                repository.Data.Items.RemoveAll(x => addedIds.Contains(x.Id));
                repository.Data.Pages = originalPages;
                throw;
            }
        }
        CleanupUnusedAssets(prepared);
        return new DropImportResult(added, duplicates, prepared.Invalid);
    }

    public void Discard(PreparedDrop prepared)
    {
        if (prepared.Committed) return;
        CleanupUnusedAssets(prepared);
        prepared.Committed = true;
    }

    private void CleanupUnusedAssets(PreparedDrop prepared)
    {
        var liveIds = new HashSet<Guid>(repository.Data.Items.Select(x => x.Id));
        foreach (var unused in prepared.Candidates.Where(x => !liveIds.Contains(x.Id)))
        {
            DeleteGenerated(unused.IconPath, repository.StorageIconDirectory, unused.Id, ".png");
            DeleteGenerated(unused.ShortcutPath, repository.StorageShortcutDirectory, unused.Id, ".lnk");
            DeleteGenerated(unused.ShortcutPath, repository.StorageShortcutDirectory, unused.Id, ".url");
        }
    }

    private static void DeleteGenerated(string? path, string directory, Guid id, string extension)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !string.Equals(Path.GetFullPath(path),
                Path.Combine(directory, id + extension), StringComparison.OrdinalIgnoreCase)) return;
            LauncherIconCache.Invalidate(path);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    public static bool SameSource(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try
        {
            var leftIsUrl = Uri.TryCreate(left, UriKind.Absolute, out var leftUri) && !leftUri.IsFile;
            var rightIsUrl = Uri.TryCreate(right, UriKind.Absolute, out var rightUri) && !rightUri.IsFile;
            if (leftIsUrl || rightIsUrl)
                return string.Equals(left, right, StringComparison.Ordinal);
            return string.Equals(Path.GetFullPath(left).TrimEnd('\\', '/'), Path.GetFullPath(right).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }
        catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }

    private static bool IsDuplicate(LauncherItem a, LauncherItem b) =>
        SameSource(a.SourcePath, b.SourcePath) ||
        (SameSource(a.Target, b.Target) && string.Equals(a.Arguments, b.Arguments, StringComparison.Ordinal) &&
         string.Equals(a.WorkingDirectory, b.WorkingDirectory, StringComparison.OrdinalIgnoreCase));

    private static bool TryWebUrl(string? text, out string url)
    {
        url = "";
        if (string.IsNullOrWhiteSpace(text) || text.Length > 4096) return false;
        var candidate = text.Trim();
        if (candidate.Any(char.IsControl) ||
            !Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
            string.IsNullOrWhiteSpace(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo)) return false;
        url = uri.AbsoluteUri;
        return true;
    }
}
