/*
 * Drop import: DropImportService.Commit on a prepared batch (built directly, since preparing needs
 * an STA thread) and the duplicate rules it applies.
 */
using System.IO;

namespace AppSphere.Tests;

public class DropImportTests
{
    [Fact]
    public void CommitSkipsDuplicatesAndStartsANewPageAfter35Items()
    {
        using var temp = new TempRoot();
        var repository = temp.Load();
        var firstPage = repository.Data.Pages[0].Id;
        // Fills positions 0 to 33 on the first page, one slot short of 35.
        for (var i = 0; i < 34; i++) repository.Data.Items.Add(new LauncherItem { Kind = LauncherItemKind.Url, SourcePath = $"https://example.com/{i}", Target = $"https://example.com/{i}", PageId = firstPage, Position = i });
        repository.Save();
        var first = TempRoot.Url("https://new.example/a");
        var second = TempRoot.Url("https://new.example/b");
        var prepared = new PreparedDrop { Invalid = 1 };
        // The candidates are new a, a duplicate of existing item 3, new b, and a second copy of a
        // within the same batch. That gives 2 added and 2 duplicates, while Invalid is carried
        // over from the prepared batch.
        prepared.Candidates.AddRange([first, TempRoot.Url("https://example.com/3"), second, TempRoot.Url("https://new.example/a")]);

        var service = new DropImportService(repository);
        var result = service.Commit(prepared);
        Assert.Equal((2, 2, 1), (result.Added, result.Duplicate, result.Invalid));
        Assert.Equal("已添加 2 项，可撤销 · 已存在 2 项 · 无效或不支持 1 项", result.Message);
        // a takes position 34, the last free slot; b then opens a second page at position 0.
        Assert.Equal((firstPage, 34), (first.PageId, first.Position));
        Assert.Equal(2, repository.Data.Pages.Count);
        Assert.Equal((repository.Data.Pages[1].Id, 0), (second.PageId, second.Position));
        // The commit is saved to disk, not only applied in memory.
        Assert.Contains(second.Id.ToString(), File.ReadAllText(repository.StorageFile));
        Assert.Equal("添加 2 个应用", repository.UndoDescription);
        // Committing the same prepared batch a second time throws.
        Assert.Throws<InvalidOperationException>(() => service.Commit(prepared));
    }

    [Fact]
    public void DuplicatesMatchOnSourceOrOnTargetWithTheSameArguments()
    {
        var folder = Path.Combine(Path.GetTempPath(), "AppSphere-Apps");
        // For file paths, a trailing separator and letter case do not matter.
        Assert.True(DropImportService.SameSource(folder + "/", folder.ToUpperInvariant()));
        // For URLs, case matters.
        Assert.False(DropImportService.SameSource("https://example.com/A", "https://example.com/a"));
        // Empty sources never match each other.
        Assert.False(DropImportService.SameSource("", ""));

        using var temp = new TempRoot();
        var repository = temp.Load();
        repository.Data.Items.Add(new LauncherItem { SourcePath = "/opt/app/a.lnk", Target = "/opt/app/a", Arguments = "-x", PageId = repository.Data.Pages[0].Id });
        var prepared = new PreparedDrop();
        prepared.Candidates.AddRange([
            new LauncherItem { SourcePath = "/home/b.lnk", Target = "/opt/app/a", Arguments = "-x" },
            new LauncherItem { SourcePath = "/home/c.lnk", Target = "/opt/app/a", Arguments = "-y" }]);
        // b has the same target and arguments as the stored item and counts as a duplicate; c
        // differs only in its arguments and is added.
        var result = new DropImportService(repository).Commit(prepared);
        Assert.Equal((1, 1), (result.Added, result.Duplicate));
    }
}
