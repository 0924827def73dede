/*
 * Layout storage: save, undo and redo through AppRepository on a temporary data directory, the
 * kept copy of a corrupt data file and the history rules. TempRoot gives each test its own
 * directory (data in Root/Data, so files kept beside the data dir stay inside it).
 */
using System.IO;

namespace AppSphere.Tests;

/// <summary>
/// Shared with the other test classes. Url builds an item with no PageId, which callers set when
/// the item has to belong to a page.
/// </summary>
internal sealed class TempRoot : IDisposable
{
    /// <summary>
    /// Each instance creates a fresh, uniquely named folder; Dispose deletes it with everything in
    /// it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("appsphere-tests-").FullName;
    public string DataDirectory => Path.Combine(Root, "Data");

    public AppRepository Load()
    {
        var repository = new AppRepository(DataDirectory);
        repository.LoadOrCreate();
        return repository;
    }

    public static LauncherItem Url(string url, string name = "网站") =>
        new() { Kind = LauncherItemKind.Url, Name = name, SourcePath = url, Target = url };

    public void Dispose() => Directory.Delete(Root, true);
}

public class RepositoryTests
{
    [Fact]
    public void SaveUndoRedoWriteTheLayoutToDisk()
    {
        using var temp = new TempRoot();
        var repository = temp.Load();
        var item = TempRoot.Url("https://example.com/", "示例站点");
        item.PageId = repository.Data.Pages[0].Id;
        repository.Data.Items.Add(item);
        repository.Save();
        Assert.Contains(item.Id.ToString(), File.ReadAllText(repository.StorageFile));
        // The undo description is derived from the change and names the added item.
        Assert.Equal("添加“示例站点”", repository.UndoDescription);

        Assert.True(repository.Undo());
        Assert.Empty(repository.Data.Items);
        // Undo rewrites the file as well as the data in memory.
        Assert.DoesNotContain(item.Id.ToString(), File.ReadAllText(repository.StorageFile));
        Assert.True(repository.CanRedo);

        Assert.True(repository.Redo());
        Assert.Equal(item.Id, Assert.Single(repository.Data.Items).Id);
        // A new repository reading the disk sees the redone item.
        Assert.Equal(item.Id, Assert.Single(temp.Load().Data.Items).Id);
        Assert.False(repository.Redo());
    }

    [Fact]
    public void CorruptDataFileIsKeptAsideAndReplacedByCleanData()
    {
        using var temp = new TempRoot();
        Directory.CreateDirectory(temp.DataDirectory);
        File.WriteAllText(Path.Combine(temp.DataDirectory, "appsphere.json"), "{ broken");
        var repository = temp.Load();
        // The unreadable file is replaced by default data: one page and no items.
        Assert.Single(repository.Data.Pages);
        Assert.Empty(repository.Data.Items);
        // The broken content is kept in a copy named appsphere.json.corrupt-*.
        var copy = Assert.Single(Directory.GetFiles(temp.DataDirectory, "appsphere.json.corrupt-*"));
        Assert.Equal("{ broken", File.ReadAllText(copy));
    }

    [Fact]
    public void HistoryKeepsThirtyStepsAndANewSaveClearsRedo()
    {
        using var temp = new TempRoot();
        var repository = temp.Load();
        // Makes HistoryLimit + 1 saves. Only HistoryLimit undo steps are kept, so undoing
        // everything still leaves the first item.
        for (var i = 0; i <= AppRepository.HistoryLimit; i++)
        {
            repository.Data.Items.Add(TempRoot.Url($"https://example.com/{i}"));
            repository.Data.Items[^1].PageId = repository.Data.Pages[0].Id;
            repository.Save();
        }
        var undone = 0;
        while (repository.Undo()) undone++;
        Assert.Equal(AppRepository.HistoryLimit, undone);
        Assert.Single(repository.Data.Items);

        repository.Data.Items[0].Name = "改名";
        // Saving after the undos clears redo, and the description names the item's previous name.
        repository.Save();
        Assert.False(repository.CanRedo);
        Assert.Equal("重命名“网站”", repository.UndoDescription);
    }
}
