/*
 * Holds the launcher's pages, items, folders and settings in one AppData object, read from a JSON
 * file and written back through a temporary file. Each Save compares a JSON snapshot of the pages,
 * items and folders with the last saved snapshot. Any difference becomes a described undo entry.
 * Undo and Redo move entries between two lists and restore a stored layout while keeping the
 * current settings. Shared state is guarded by SyncRoot, and LayoutChanged is raised after the
 * lock is released.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;

namespace AppSphere;

public sealed class AppRepository
{
    /// <summary>
    /// These are default locations under local application data; an instance builds its own Storage
    /// paths and uses DataDirectory only when its constructor gets null.
    /// </summary>
    public static readonly string RootDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppSphere");
    public static readonly string DataDirectory = Path.Combine(RootDirectory, "Data");
    public static readonly string ShortcutDirectory = Path.Combine(DataDirectory, "Shortcuts");
    public static readonly string IconDirectory = Path.Combine(DataDirectory, "Icons");
    public static readonly string DataFile = Path.Combine(DataDirectory, "appsphere.json");
    /// <summary>
    /// The data file and the history snapshots both use these options: indented output,
    /// case-insensitive names on reading, and enums written as names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// The undo list holds at most this many entries; a 31st change drops the oldest.
    /// </summary>
    public const int HistoryLimit = 30;

    /// <summary>
    /// Only the three layout lists are captured, so settings changes never produce undo entries.
    /// </summary>
    private sealed class LayoutSnapshot
    {
        public List<LauncherPage> Pages { get; set; } = new();
        public List<LauncherItem> Items { get; set; } = new();
        public List<LauncherFolder> Folders { get; set; } = new();
    }

    private sealed class LayoutHistoryEntry
    {
        public LayoutHistoryEntry(string before, string after, string description)
        {
            Before = before;
            After = after;
            Description = description;
        }

        public string Before { get; }
        public string After { get; }
        public string Description { get; }
    }

    private readonly List<LayoutHistoryEntry> _undoHistory = new();
    private readonly List<LayoutHistoryEntry> _redoHistory = new();
    /// <summary>
    /// This is a placeholder; until _savedLayoutInitialized is set, Save ignores it and builds its
    /// own baseline.
    /// </summary>
    private string _savedLayout = CaptureLayout(new AppData());
    private bool _savedLayoutInitialized;

    public bool CanUndo { get { lock (SyncRoot) { return _undoHistory.Count > 0; } } }
    public bool CanRedo { get { lock (SyncRoot) { return _redoHistory.Count > 0; } } }
    public string UndoDescription { get { lock (SyncRoot) { return _undoHistory.Count > 0 ? _undoHistory[^1].Description : ""; } } }
    public string RedoDescription { get { lock (SyncRoot) { return _redoHistory.Count > 0 ? _redoHistory[^1].Description : ""; } } }
    public event EventHandler? LayoutChanged;
    public AppData Data { get; private set; } = new();
    internal object SyncRoot { get; } = new();
    public string StorageDirectory { get; }
    public string StorageFile { get; }
    public string StorageShortcutDirectory { get; }
    public string StorageIconDirectory { get; }
    public string StorageRootDirectory { get; }

    /// <summary>
    /// Trailing separators are trimmed, so C:\Apps\Data\ becomes C:\Apps\Data, but a drive root
    /// such as C:\ is kept whole. For a root, GetDirectoryName gives null and StorageRootDirectory
    /// falls back to the directory itself.
    /// </summary>
    public AppRepository(string? dataDirectory = null)
    {
        var fullDirectory = Path.GetFullPath(dataDirectory ?? DataDirectory);
        StorageDirectory = string.Equals(fullDirectory, Path.GetPathRoot(fullDirectory), StringComparison.OrdinalIgnoreCase)
            ? fullDirectory
            : fullDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        StorageFile = Path.Combine(StorageDirectory, "appsphere.json");
        StorageShortcutDirectory = Path.Combine(StorageDirectory, "Shortcuts");
        StorageIconDirectory = Path.Combine(StorageDirectory, "Icons");
        StorageRootDirectory = Path.GetDirectoryName(StorageDirectory) ?? StorageDirectory;
    }

    /// <summary>
    /// A missing file leaves the current Data in place, and a file holding JSON null yields fresh
    /// data. History is reset last, so the loaded and normalized state becomes the baseline.
    /// </summary>
    public void LoadOrCreate()
    {
        lock (SyncRoot)
        {
            Directory.CreateDirectory(StorageShortcutDirectory);
            Directory.CreateDirectory(StorageIconDirectory);
            if (File.Exists(StorageFile))
            {
                try { Data = JsonSerializer.Deserialize<AppData>(File.ReadAllText(StorageFile), JsonOptions) ?? new AppData(); }
                catch
                {
                    // 保留有问题的原始文件，再以一份干净的起始数据继续运行。
                    var corrupt = StorageFile + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    File.Copy(StorageFile, corrupt, true);
                    Data = new AppData();
                }
            }
            Data.Settings ??= new AppSettings();
            DisplayPreferences.Normalize(Data.Settings);
            EnsurePages();
            NormalizePositions();
            ResetHistory();
        }
    }

    public void EnsurePages()
    {
        lock (SyncRoot)
        {
            // At least one page always exists, and Order is renumbered 0, 1, 2… by list position,
            // overriding stored values.
            if (Data.Pages.Count == 0) Data.Pages.Add(new LauncherPage { Name = "第 1 页", Order = 0 });
            for (var i = 0; i < Data.Pages.Count; i++) Data.Pages[i].Order = i;
        }
    }

    public void NormalizePositions()
    {
        lock (SyncRoot)
        {
            EnsurePages();
            foreach (var page in Data.Pages)
            {
                // Loose items and folders on a page share one position sequence. For example, an
                // item at 5, a folder at 2 and an item at 9 become folder 0, item 1 and item 2.
                // OrderBy is stable, so on ties items stay ahead of folders.
                var children = Data.Items.Where(x => x.PageId == page.Id && !x.FolderId.HasValue).Cast<object>()
                    .Concat(Data.Folders.Where(x => x.PageId == page.Id).Cast<object>()).OrderBy(GetPosition).ToList();
                for (var i = 0; i < children.Count; i++) SetPosition(children[i], i);
                foreach (var folder in Data.Folders.Where(x => x.PageId == page.Id))
                {
                    // Items in each folder get their own sequence from 0, selected by FolderId
                    // alone.
                    var items = Data.Items.Where(x => x.FolderId == folder.Id).OrderBy(x => x.Position).ToList();
                    for (var i = 0; i < items.Count; i++) items[i].Position = i;
                }
            }
        }
    }

    private static int GetPosition(object value) => value switch
    {
        LauncherItem item => item.Position,
        LauncherFolder folder => folder.Position,
        _ => 0
    };

    private static void SetPosition(object value, int position)
    {
        if (value is LauncherItem item) item.Position = position;
        if (value is LauncherFolder folder) folder.Position = position;
    }

    public void Save()
    {
        bool changed = false;
        lock (SyncRoot)
        {
            NormalizePositions();
            // If nothing has been saved or reset yet, the baseline is a layout with just the first
            // page, which exists because NormalizePositions ran EnsurePages.
            var before = _savedLayoutInitialized
                ? _savedLayout
                : CaptureLayout(new AppData { Pages = [Data.Pages[0]] });
            var after = CaptureLayout(Data);
            // The comparison is exact and ordinal, so a changed Position alone counts as a change.
            changed = !string.Equals(after, before, StringComparison.Ordinal);
            var description = changed ? DescribeChange(before, after) : "";
            // The file is written even when the layout is unchanged, so settings and other
            // non-layout fields are still saved.
            WriteData(Data);
            if (changed)
            {
                _undoHistory.Add(new LayoutHistoryEntry(before, after, description));
                if (_undoHistory.Count > HistoryLimit) _undoHistory.RemoveAt(0);
                // A new change empties the redo list, since the undone entries no longer follow
                // from the current state.
                _redoHistory.Clear();
            }
            _savedLayout = after;
            _savedLayoutInitialized = true;
        }
        if (changed) RaiseLayoutChanged();
    }

    public bool Undo() => ApplyHistory(false);
    public bool Redo() => ApplyHistory(true);
    public void ClearHistory()
    {
        lock (SyncRoot)
        {
            // The current layout becomes the new baseline, and LayoutChanged fires even though no
            // data changed.
            EnsurePages();
            ResetHistory();
        }
        RaiseLayoutChanged();
    }

    private bool ApplyHistory(bool redo)
    {
        lock (SyncRoot)
        {
            var source = redo ? _redoHistory : _undoHistory;
            var target = redo ? _undoHistory : _redoHistory;
            if (source.Count == 0) return false;

            // Undo applies the newest entry's Before and redo applies its After. The entry then
            // moves to the other list, so a later Redo reapplies what Undo reverted.
            var entry = source[^1];
            var layoutJson = redo ? entry.After : entry.Before;
            var snapshot = JsonSerializer.Deserialize<LayoutSnapshot>(layoutJson, JsonOptions)!;
            // A serialize round trip builds a separate copy of the current data, so settings carry
            // over and Data stays untouched if WriteData throws.
            var next = JsonSerializer.Deserialize<AppData>(JsonSerializer.Serialize(Data, JsonOptions), JsonOptions)!;
            next.Pages = snapshot.Pages;
            next.Items = snapshot.Items;
            next.Folders = snapshot.Folders;
            WriteData(next);
            Data = next;
            // The next Save compares against the restored layout, so the undo itself is not
            // recorded as a new change.
            _savedLayout = layoutJson;
            source.RemoveAt(source.Count - 1);
            target.Add(entry);
        }
        RaiseLayoutChanged();
        return true;
    }

    public void ReplaceData(AppData validatedData)
    {
        lock (SyncRoot)
        {
            ArgumentNullException.ThrowIfNull(validatedData);
            // Validation and the file write both come before Data is replaced. Old history is
            // dropped because its snapshots describe other data.
            BackupService.ValidateData(validatedData);
            WriteData(validatedData);
            Data = validatedData;
            ResetHistory();
        }
        RaiseLayoutChanged();
    }

    private void ResetHistory()
    {
        _savedLayout = CaptureLayout(Data);
        _savedLayoutInitialized = true;
        _undoHistory.Clear();
        _redoHistory.Clear();
    }

    private void RaiseLayoutChanged()
    {
        var handler = LayoutChanged;
        if (handler is null) return;
        // Each subscriber is called separately, so one that throws only writes a trace line and
        // the rest still run.
        foreach (EventHandler subscriber in handler.GetInvocationList())
        {
            try { subscriber(this, EventArgs.Empty); }
            catch (Exception ex) { Trace.WriteLine("Layout refresh failed: " + ex); }
        }
    }

    private static string CaptureLayout(AppData data)
    {
        return JsonSerializer.Serialize(new LayoutSnapshot
        {
            Pages = data.Pages,
            Items = data.Items,
            Folders = data.Folders
        }, JsonOptions);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: items added or removed by Id, then the
    /// folder count, then the first surviving item with a changed name, aliases, launch target or
    /// folder, then folder renames, then the page count. For example, two added items give 添加 2
    /// 个应用, and one added plus one removed gives 修改应用.
    /// </summary>
    private static string DescribeChange(string before, string after)
    {
        var oldLayout = JsonSerializer.Deserialize<LayoutSnapshot>(before, JsonOptions)!;
        var newLayout = JsonSerializer.Deserialize<LayoutSnapshot>(after, JsonOptions)!;
        var oldIds = oldLayout.Items.Select(x=>x.Id).ToHashSet();
        var newIds = newLayout.Items.Select(x=>x.Id).ToHashSet();
        var added = newLayout.Items.Where(x=>!oldIds.Contains(x.Id)).ToList();
        var removed = oldLayout.Items.Where(x=>!newIds.Contains(x.Id)).ToList();
        if (added.Count > 0 && removed.Count > 0) return "修改应用";
        if (added.Count > 0) return added.Count == 1 ? "添加“" + ShortName(added[0].Name) + "”" : $"添加 {added.Count} 个应用";
        if (removed.Count > 0) return removed.Count == 1 ? "移除“" + ShortName(removed[0].Name) + "”" : $"移除 {removed.Count} 个应用";
        if (newLayout.Folders.Count > oldLayout.Folders.Count) return "组合应用";
        if (newLayout.Folders.Count < oldLayout.Folders.Count) return "移出文件夹";
        var oldItems = oldLayout.Items.ToDictionary(x=>x.Id);
        foreach (var item in newLayout.Items)
        {
            if (!oldItems.TryGetValue(item.Id, out var old)) continue;
            if (item.Name != old.Name) return "重命名“" + ShortName(old.Name) + "”";
            if (!(item.SearchAliases ?? new()).SequenceEqual(old.SearchAliases ?? new())) return "修改搜索别名";
            if (item.Target != old.Target || item.Arguments != old.Arguments || item.ShortcutPath != old.ShortcutPath) return "修改启动目标";
            if (item.FolderId != old.FolderId) return item.FolderId.HasValue ? "移入文件夹" : "移出文件夹";
        }
        var oldFolders = oldLayout.Folders.ToDictionary(x=>x.Id);
        if (newLayout.Folders.Any(x=>oldFolders.TryGetValue(x.Id, out var old) && old.Name != x.Name)) return "重命名文件夹";
        if (newLayout.Pages.Count != oldLayout.Pages.Count) return "调整页面";
        return "调整排列";
    }

    /// <summary>
    /// Names over 18 UTF-16 characters are cut to 18 and given an ellipsis.
    /// </summary>
    private static string ShortName(string value) => value.Length <= 18 ? value : value[..18] + "…";

    private void WriteData(AppData data)
    {
        Directory.CreateDirectory(StorageDirectory);
        // A unique name with FileMode.CreateNew never overwrites an existing file. Flush(true)
        // pushes the bytes to disk before Compatibility.ReplaceFile puts the file in place of
        // StorageFile.
        var temporaryFile = StorageFile + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(data, JsonOptions);
            using (var stream = new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(json);
                stream.Flush(true);
            }
            Compatibility.ReplaceFile(temporaryFile, StorageFile);
        }
        finally
        {
            // This removes the temporary file if it still exists after a failed write or replace.
            // Delete errors are swallowed so they do not replace the original exception.
            try { if (File.Exists(temporaryFile)) File.Delete(temporaryFile); } catch { }
        }
    }
}
