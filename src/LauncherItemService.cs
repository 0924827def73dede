/*
 * Makes launcher items from files and folders and launches them through the shell. A .lnk becomes
 * a Shortcut (or a ShellLocation when it points at no file-system path), a .url a Url, any other
 * file an Executable. Each item owns a copy of its shortcut file, "{id}.lnk" or "{id}.url" in the
 * repository's Shortcuts directory, and its icon, "{id}.png" in the Icons directory; backups and
 * the drop import rely on exactly these names. AddFile and AddFolder append to Data.Items without
 * saving; the caller saves.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace AppSphere;

public sealed class LauncherItemService(AppRepository repository)
{
    private readonly AppRepository _repository = repository;

    public LauncherItem? CreateFromFile(string path, Guid pageId = default, int position = 0, Guid? folderId = null, string? name = null)
    {
        try
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) return null;
            var item = new LauncherItem
            {
                Kind = LauncherItemKind.Executable,
                Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(full) : name,
                SourcePath = full, Target = full, WorkingDirectory = Path.GetDirectoryName(full) ?? "",
                PageId = pageId, Position = position, FolderId = folderId
            };
            string extension = Path.GetExtension(full).ToLowerInvariant();
            if (extension == ".lnk")
            {
                var link = ShortcutReader.Read(full);
                item.Kind = link.Target.Length > 0 ? LauncherItemKind.Shortcut : LauncherItemKind.ShellLocation;
                (item.Target, item.Arguments, item.WorkingDirectory) = (link.Target, link.Arguments, link.WorkingDirectory);
            }
            else if (extension == ".url")
            {
                if (ReadUrl(full) is not { } url) return null;
                (item.Kind, item.Target, item.WorkingDirectory) = (LauncherItemKind.Url, url, "");
            }
            if (extension is ".lnk" or ".url")
            {
                Directory.CreateDirectory(_repository.StorageShortcutDirectory);
                item.ShortcutPath = Path.Combine(_repository.StorageShortcutDirectory, item.Id + extension);
                File.Copy(full, item.ShortcutPath, true);
            }
            item.IconPath = ShellIconExtractor.Extract(full, item.Id, _repository.StorageIconDirectory);
            return item;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public bool AddFile(string path, int pageIndex)
    {
        if (Contains(path)) return false;
        _repository.EnsurePages();
        var page = _repository.Data.Pages[Math.Clamp(pageIndex, 0, _repository.Data.Pages.Count - 1)];
        var item = CreateFromFile(path, page.Id, NextPosition(page));
        if (item is null) return false;
        _repository.Data.Items.Add(item);
        return true;
    }

    public bool AddFolder(string path)
    {
        string full = Path.GetFullPath(path);
        if (!Directory.Exists(full) || Contains(full)) return false;
        _repository.EnsurePages();
        var page = _repository.Data.Pages[^1];
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(full));
        var item = new LauncherItem
        {
            Kind = LauncherItemKind.Folder, Name = name.Length > 0 ? name : full,
            SourcePath = full, Target = full, WorkingDirectory = full,
            PageId = page.Id, Position = NextPosition(page)
        };
        item.IconPath = ShellIconExtractor.Extract(full, item.Id, _repository.StorageIconDirectory);
        _repository.Data.Items.Add(item);
        return true;
    }

    public bool Launch(LauncherItem item, Window? owner)
    {
        try
        {
            if (item.Kind is LauncherItemKind.Executable or LauncherItemKind.Shortcut
                && !File.Exists(item.Target) && !Directory.Exists(item.Target))
            {
                if (ExecutableRelocationResolver.Find(item.Name, item.Target) is not { } found)
                {
                    Show(owner, $"找不到“{item.Name}”的程序文件，它可能已被移动或卸载。", MessageBoxImage.Warning);
                    return false;
                }
                string? oldFolder = Path.GetDirectoryName(item.Target);
                if (DropImportService.SameSource(item.WorkingDirectory, oldFolder)) item.WorkingDirectory = Path.GetDirectoryName(found)!;
                // The copied link still points at the old place, so the item now starts the file itself.
                item.Target = found;
                item.Kind = LauncherItemKind.Executable;
                _repository.Save();
            }
            var start = item.Kind switch
            {
                LauncherItemKind.Executable => new ProcessStartInfo(item.Target)
                    { Arguments = item.Arguments, WorkingDirectory = item.WorkingDirectory },
                LauncherItemKind.Shortcut or LauncherItemKind.ShellLocation => new ProcessStartInfo(
                    File.Exists(item.ShortcutPath) ? item.ShortcutPath : item.SourcePath),
                _ => new ProcessStartInfo(item.Target)
            };
            start.UseShellExecute = true;
            Process.Start(start)?.Dispose();
        }
        catch (Exception ex)
        {
            Show(owner, $"无法启动“{item.Name}”：\n{ex.Message}", MessageBoxImage.Error);
            return false;
        }
        UsageHistoryService.TryRecordSuccessfulLaunch(_repository, item.Id);
        return true;
    }

    private bool Contains(string path) => _repository.Data.Items.Any(x => DropImportService.SameSource(x.SourcePath, path));

    private int NextPosition(LauncherPage page) =>
        _repository.Data.Items.Count(x => x.PageId == page.Id && x.FolderId is null)
        + _repository.Data.Folders.Count(x => x.PageId == page.Id);

    // The URL= value of the [InternetShortcut] section, or null.
    private static string? ReadUrl(string path)
    {
        bool section = false;
        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith('[')) section = line.Equals("[InternetShortcut]", StringComparison.OrdinalIgnoreCase);
            else if (section && line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase) && line.Length > 4) return line[4..].Trim();
        }
        return null;
    }

    private static void Show(Window? owner, string message, MessageBoxImage image)
    {
        if (owner is null) MessageBox.Show(message, "AppSphere", MessageBoxButton.OK, image);
        else MessageBox.Show(owner, message, "AppSphere", MessageBoxButton.OK, image);
    }
}
