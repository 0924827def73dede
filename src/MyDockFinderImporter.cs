/*
 * Imports another dock program's padconfig.xml into the shared AppRepository data as launcher
 * items and folders. FindInstallDirectory picks a folder containing that file. Import loads the
 * XML and treats each child of the root as one page, adding pages until there are enough. It then
 * walks each page's elements: one with a path attribute becomes a top-level item, and one with
 * child elements becomes a folder of its path-bearing children. LauncherItemService.CreateFromFile
 * builds every item, and a null result counts as invalid. Afterwards positions are normalised, the
 * data saved, and the counts returned in an ImportResult.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppSphere;

public readonly record struct ImportResult(int Added, int SkippedInvalid, int SkippedDuplicate, string Message);

public sealed class MyDockFinderImporter(AppRepository repository)
{
    private readonly AppRepository _repository = repository;
    private readonly LauncherItemService _items = new(repository);

    /// <summary>
    /// With merge false, all pages, items and folders are cleared first; with merge true, imported
    /// entries are appended after whatever each page already holds.
    /// </summary>
    public ImportResult Import(bool merge)
    {
        var installDir = FindInstallDirectory();
        if (installDir is null)
        {
            return new ImportResult(0, 0, 0, "未找到 MyDockFinder；可以稍后从托盘菜单重新导入。");
        }

        var configPath = Path.Combine(installDir, "padconfig.xml");
        if (!File.Exists(configPath))
        {
            return new ImportResult(0, 0, 0, "未找到 MyDockFinder 的 padconfig.xml。");
        }

        var root = System.Xml.Linq.XDocument.Load(configPath).Root;
        var pages = root?.Elements().ToList() ?? [];
        if (!merge)
        {
            _repository.Data.Pages.Clear();
            _repository.Data.Items.Clear();
            _repository.Data.Folders.Clear();
        }

        // XML pages map to repository pages by index, so page i fills existing page i; only the
        // shortfall is created, named and ordered by its one-based count.
        while (_repository.Data.Pages.Count < pages.Count)
        {
            _repository.Data.Pages.Add(new LauncherPage { Name = $"第 {_repository.Data.Pages.Count + 1} 页", Order = _repository.Data.Pages.Count });
        }

        var added = 0; var invalid = 0; var duplicates = 0;
        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            var page = _repository.Data.Pages[pageIndex];
            // In merge mode new entries start after the existing ones: with 3 top-level items and
            // 2 folders on the page, the first import goes to position 5. Folder children are not
            // counted because their FolderId is set.
            var position = merge ? _repository.Data.Items.Count(x => x.PageId == page.Id && x.FolderId is null) + _repository.Data.Folders.Count(x => x.PageId == page.Id) : 0;
            foreach (var element in pages[pageIndex].Elements())
            {
                var path = (string?)element.Attribute("path");
                if (path is not null)
                {
                    // Only top-level duplicates are counted; duplicate folder children are
                    // filtered out silently below.
                    if (IsDuplicate(path)) { duplicates++; continue; }
                    var item = _items.CreateFromFile(path, page.Id, position, null, element.Value.Trim());
                    if (item is null) { invalid++; continue; }
                    _repository.Data.Items.Add(item);
                    added++; position++;
                    continue;
                }

                if (!element.HasElements) continue;
                // Children are filtered before the folder is built, so an element whose children
                // are all duplicates or lack a path produces no folder and takes no position.
                var children = element.Elements().Where(x => (string?)x.Attribute("path") is { } candidate && !IsDuplicate(candidate)).ToList();
                if (children.Count == 0) continue;
                // The folder takes a position here, before any child is created; if every child
                // then fails, the folder is not stored and that number is left unused.
                var folder = new LauncherFolder { Name = ((string?)element.Attribute("name") ?? "文件夹").Trim(), PageId = page.Id, Position = position++ };

                var childPosition = 0;
                foreach (var child in children)
                {
                    var childPath = (string?)child.Attribute("path")!;
                    var item = _items.CreateFromFile(childPath!, page.Id, childPosition, folder.Id, child.Value.Trim());
                    if (item is null) { invalid++; continue; }
                    _repository.Data.Items.Add(item);
                    added++; childPosition++;
                }

                // Only folders that received at least one item are stored.
                if (childPosition > 0) _repository.Data.Folders.Add(folder);
            }
        }

        _repository.NormalizePositions();
        _repository.Save();
        // The skipped and ignored clauses are appended only when their counts are non-zero.
        var message = $"导入完成：新增 {added} 项{(invalid > 0 ? $"，跳过 {invalid} 个失效项目" : "")}{(duplicates > 0 ? $"，忽略 {duplicates} 个重复项目" : "")}。";
        return new ImportResult(added, invalid, duplicates, message);
    }

    /// <summary>
    /// Compares full paths case-insensitively against every stored item, including ones added
    /// earlier in this import, so a path repeated within the file is a duplicate after its first
    /// occurrence.
    /// </summary>
    private bool IsDuplicate(string path) => _repository.Data.Items.Any(x => string.Equals(Path.GetFullPath(x.SourcePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Search order: the directory of a running Dock_64 process first, then the three fixed paths,
    /// then a path built from a registry value. The first candidate that contains padconfig.xml
    /// wins, and the result is null if none does.
    /// </summary>
    public static string? FindInstallDirectory()
    {
        var candidates = new List<string>
        {
            @"D:\Program Files\steam\steamapps\common\MyDockFinder",
            @"C:\Program Files (x86)\Steam\steamapps\common\MyDockFinder",
            @"C:\Program Files\Steam\steamapps\common\MyDockFinder"
        };

        try
        {
            // Reading another process's MainModule can throw; the empty catch lets the search
            // continue with the remaining candidates.
            var process = System.Diagnostics.Process.GetProcessesByName("Dock_64").FirstOrDefault();
            var path = process?.MainModule?.FileName;
            if (!string.IsNullOrWhiteSpace(path)) candidates.Insert(0, Path.GetDirectoryName(path)!);
        }
        catch { }

        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (key?.GetValue("SteamPath") is string steam && !string.IsNullOrWhiteSpace(steam))
                candidates.Add(Path.Combine(steam, "steamapps", "common", "MyDockFinder"));
        }
        catch { }

        return candidates.FirstOrDefault(dir => File.Exists(Path.Combine(dir, "padconfig.xml")));
    }
}
