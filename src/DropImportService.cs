/*
 * Imports dragged files, folders and web links as launcher items in three steps. ReadPayload turns
 * drag data into a DropPayload, and PrepareAsync builds candidate items on a background thread
 * using a new repository object. Commit or Discard must then be called once per PreparedDrop.
 * Commit adds non-duplicates under the shared repository's lock and rolls back on failure. Both
 * Commit and Discard delete generated files of candidates that are not in the item list.
 */
using System.IO;
using System.Linq;
using IDataObject = System.Windows.IDataObject;
using DataFormats = System.Windows.DataFormats;

namespace AppSphere;

public sealed class DropPayload
{
    public string[] Files { get; }
    public string? WebUrl { get; }
    public DropPayload(string[] files, string? webUrl = null)
    {
        // The array is copied so that later changes to the caller's array do not reach the
        // payload.
        Files = (string[])files.Clone();
        WebUrl = webUrl;
    }
}

public sealed class PreparedDrop
{
    internal List<LauncherItem> Candidates { get; } = new();
    public int Invalid { get; internal set; }
    public int Count => Candidates.Count;
    /// <summary>
    /// Set once the batch is committed or discarded; Commit then refuses to run again and Discard
    /// does nothing.
    /// </summary>
    internal bool Handled { get; set; }
}

public sealed class DropImportResult
{
    public DropImportResult(int added, int duplicate, int invalid)
    {
        Added = added;
        Duplicate = duplicate;
        Invalid = invalid;
    }

    public int Added { get; }
    public int Duplicate { get; }
    public int Invalid { get; }

    /// <summary>
    /// The main part depends on whether anything was added; the duplicate and invalid parts are
    /// appended only when their counts are nonzero.
    /// </summary>
    public string Message => (Added > 0 ? $"已添加 {Added} 项，可撤销" : "没有添加新项目")
        + (Duplicate > 0 ? $" · 已存在 {Duplicate} 项" : "")
        + (Invalid > 0 ? $" · 无效或不支持 {Invalid} 项" : "");
}

public sealed class DropImportService
{
    public const int MaxDropFiles = 128;
    private readonly AppRepository _repository;

    public DropImportService(AppRepository repository) => _repository = repository;

    public static DropPayload? ReadPayload(IDataObject data)
    {
        try {
            // A file drop takes priority over text. One blank or over-long path, or a list that is
            // empty or longer than 128, rejects the whole drop.
            if (data.GetDataPresent(DataFormats.FileDrop, false)) {
                if (data.GetData(DataFormats.FileDrop, false) is not string[] files
                    || files.Length == 0 || files.Length > MaxDropFiles
                    || files.Any(p => string.IsNullOrWhiteSpace(p) || p.Length > 32767)) return null;
                return new DropPayload(files);
            }
            // Unicode text is preferred over plain text, and text is accepted only when it is an
            // http or https link; any exception returns null.
            string? text = data.GetDataPresent(DataFormats.UnicodeText)
                ? data.GetData(DataFormats.UnicodeText) as string
                : data.GetDataPresent(DataFormats.Text) ? data.GetData(DataFormats.Text) as string : null;
            return TryWebUrl(text, out string url) ? new DropPayload(Array.Empty<string>(), url) : null;
        }
        catch { return null; }
    }

    public Task<PreparedDrop> PrepareAsync(DropPayload payload)
    {
        if (payload.Files.Length > MaxDropFiles) throw new ArgumentException("每次最多拖入 128 项。");
        string[] files = (string[])payload.Files.Clone();
        string? webUrl = payload.WebUrl;
        // RunContinuationsAsynchronously stops awaiting code from running on the worker thread
        // inside SetResult.
        TaskCompletionSource<PreparedDrop> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() => {
            try {
                // The work uses a new repository object over the same storage directory, so
                // _repository is not changed until Commit.
                AppRepository repo = new(_repository.StorageDirectory);
                LauncherItemService items = new(repo);
                PreparedDrop prepared = new();
                foreach (string raw in files) {
                    try {
                        // Relative paths count as invalid instead of being resolved against the
                        // current directory.
                        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 32767 || !Path.IsPathRooted(raw)) {
                            prepared.Invalid++; continue;
                        }
                        string full = Path.GetFullPath(raw);
                        LauncherItem? item;
                        if (Directory.Exists(full)) {
                            int before = repo.Data.Items.Count;
                            if (items.AddFolder(full)) {
                                // AddFolder appends to Items, so the new entry is at the old
                                // count. When nothing is added, an earlier candidate from this
                                // batch with the same source is reused; if there is none, the path
                                // counts as invalid.
                                item = repo.Data.Items[before];
                            } else {
                                item = prepared.Candidates.FirstOrDefault(x => SameSource(x.SourcePath, full));
                            }
                        } else {
                            string extension = Path.GetExtension(full);
                            if (extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                                || extension.Equals(".url", StringComparison.OrdinalIgnoreCase)) {
                                // Shortcut files larger than 1 MiB count as invalid before they
                                // are read.
                                if (new FileInfo(full).Length > 1024 * 1024) { prepared.Invalid++; continue; }
                            }
                            item = items.CreateFromFile(full);
                        }
                        if (item is null) prepared.Invalid++;
                        else prepared.Candidates.Add(item);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or ArgumentException or NotSupportedException or System.Security.SecurityException) {
                        prepared.Invalid++;
                    }
                }
                if (webUrl is not null) {
                    if (TryWebUrl(webUrl, out string url)) {
                        Uri uri = new(url);
                        prepared.Candidates.Add(new LauncherItem {
                            Name = uri.Host, Kind = LauncherItemKind.Url, SourcePath = url, Target = url
                        });
                    } else prepared.Invalid++;
                }
                completion.SetResult(prepared);
            }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true, Name = "AppSphere drag import" };
        // A dedicated thread is used because its apartment can be set to STA, while thread-pool
        // threads are MTA. IsBackground stops it from keeping the process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    public DropImportResult Commit(PreparedDrop prepared)
    {
        if (prepared.Handled) throw new InvalidOperationException("这批项目已经处理过。");
        int added = 0, duplicate = 0;
        lock (_repository.SyncRoot) {
            // The page list is copied so that the catch block can restore it.
            List<LauncherPage> oldPages = _repository.Data.Pages.ToList();
            HashSet<Guid> addedIds = new();
            try {
                foreach (LauncherItem candidate in prepared.Candidates) {
                    // Candidates added earlier in this loop are already in Items, so repeats
                    // within one batch also count as duplicates.
                    if (_repository.Data.Items.Any(existing => IsDuplicate(existing, candidate))) {
                        duplicate++; continue;
                    }
                    _repository.EnsurePages();
                    LauncherPage page = _repository.Data.Pages[_repository.Data.Pages.Count - 1];
                    // Counts top-level items plus folders on the last page, and a new page is
                    // started at 35. For example, a count of 34 gives position 34, and the next
                    // candidate starts a new page at position 0.
                    int count = _repository.Data.Items.Count(x => x.PageId == page.Id && !x.FolderId.HasValue)
                        + _repository.Data.Folders.Count(x => x.PageId == page.Id);
                    if (count >= 35) {
                        page = new LauncherPage { Name = $"第 {_repository.Data.Pages.Count + 1} 页", Order = _repository.Data.Pages.Count };
                        _repository.Data.Pages.Add(page); count = 0;
                    }
                    candidate.PageId = page.Id; candidate.FolderId = null; candidate.Position = count;
                    _repository.Data.Items.Add(candidate); addedIds.Add(candidate.Id); added++;
                }
                if (added > 0) _repository.Save();
                // If an exception occurs, Handled stays false, so Discard can still clean up.
                prepared.Handled = true;
            }
            catch {
                _repository.Data.Items.RemoveAll(x => addedIds.Contains(x.Id));
                _repository.Data.Pages = oldPages;
                throw;
            }
        }
        // Runs outside the lock. Duplicates were never added, so their generated files are deleted
        // here.
        CleanupUnusedAssets(prepared);
        return new DropImportResult(added, duplicate, prepared.Invalid);
    }

    public void Discard(PreparedDrop prepared)
    {
        if (prepared.Handled) return;
        CleanupUnusedAssets(prepared);
        prepared.Handled = true;
    }

    private void CleanupUnusedAssets(PreparedDrop prepared)
    {
        HashSet<Guid> liveIds = new(_repository.Data.Items.Select(x => x.Id));
        foreach (LauncherItem item in prepared.Candidates.Where(x => !liveIds.Contains(x.Id))) {
            DeleteGenerated(item.IconPath, _repository.StorageIconDirectory, item.Id, ".png");
            DeleteGenerated(item.ShortcutPath, _repository.StorageShortcutDirectory, item.Id, ".lnk");
            // A generated shortcut may end in .lnk or .url, so both names are checked.
            DeleteGenerated(item.ShortcutPath, _repository.StorageShortcutDirectory, item.Id, ".url");
        }
    }

    private static void DeleteGenerated(string? path, string directory, Guid id, string extension)
    {
        try {
            // Deletes only the file whose full path is the directory combined with the id and
            // extension, so any other path the item refers to is left alone.
            if (string.IsNullOrWhiteSpace(path) ||
                !string.Equals(Path.GetFullPath(path), Path.Combine(directory, id + extension), StringComparison.OrdinalIgnoreCase)) return;
            LauncherIconCache.Invalidate(path);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    public static bool SameSource(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try {
            // When either side is a non-file absolute URI, the strings must match exactly. Because
            // && binds before ||, each TryCreate is paired with its own IsFile test.
            if (Uri.TryCreate(left, UriKind.Absolute, out Uri? leftUri) && !leftUri.IsFile
                || Uri.TryCreate(right, UriKind.Absolute, out Uri? rightUri) && !rightUri.IsFile)
                return string.Equals(left, right, StringComparison.Ordinal);
            // Paths are compared in full form, ignoring case and trailing separators; for example,
            // C:\Apps\ equals c:\apps.
            return string.Equals(Path.GetFullPath(left).TrimEnd('\\', '/'),
                                 Path.GetFullPath(right).TrimEnd('\\', '/'),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }

    private static bool IsDuplicate(LauncherItem a, LauncherItem b)
    {
        // Items match on the same source, or on the same target with identical arguments and the
        // same working directory ignoring case.
        return SameSource(a.SourcePath, b.SourcePath)
            || SameSource(a.Target, b.Target) && string.Equals(a.Arguments, b.Arguments, StringComparison.Ordinal)
                && string.Equals(a.WorkingDirectory, b.WorkingDirectory, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryWebUrl(string? text, out string url)
    {
        url = null!;
        if (string.IsNullOrWhiteSpace(text) || text.Length > 4096) return false;
        string trimmed = text.Trim();
        // A link is accepted only if it is absolute http or https, has a host, has no user info or
        // control characters and is at most 4096 characters long; the normalized AbsoluteUri is
        // returned.
        if (trimmed.Any(char.IsControl) || !Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("https" or "http") || string.IsNullOrWhiteSpace(uri.Host) || uri.UserInfo.Length > 0) return false;
        url = uri.AbsoluteUri;
        return true;
    }
}
