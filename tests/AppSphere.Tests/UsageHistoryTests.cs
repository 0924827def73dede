/*
 * Usage ranking: launches recorded by UsageHistoryService (stored beside the data directory) and
 * ranked as frequent and recent, and the cases in which nothing is recorded.
 */
using System.IO;

namespace AppSphere.Tests;

public class UsageHistoryTests
{
    /// <summary>
    /// Adds three URL items in memory without saving them; Load calls on the same TempRoot create
    /// new items with new Ids.
    /// </summary>
    private static (AppRepository Repository, LauncherItem[] Items) Load(TempRoot temp)
    {
        var repository = temp.Load();
        var items = new[] { TempRoot.Url("https://a.example/"), TempRoot.Url("https://b.example/"), TempRoot.Url("https://c.example/") };
        repository.Data.Items.AddRange(items);
        return (repository, items);
    }

    [Fact]
    public void LaunchesAreRankedByCountAndByRecency()
    {
        using var temp = new TempRoot();
        var (repository, items) = Load(temp);
        var history = UsageHistoryService.For(repository);
        Assert.True(history.RecordSuccessfulLaunch(items[0].Id));
        Assert.True(history.RecordSuccessfulLaunch(items[0].Id));
        Assert.True(history.RecordSuccessfulLaunch(items[1].Id));
        // An Id that is not among the repository's items is not recorded.
        Assert.False(history.RecordSuccessfulLaunch(Guid.NewGuid()));
        // items[0] was launched twice, so it leads Frequent; items[1] was launched last, so it
        // leads Recent; a count of 1 keeps only the top item.
        Assert.Equal([items[0], items[1]], history.Frequent(items));
        Assert.Equal([items[1], items[0]], history.Recent(items));
        Assert.Equal([items[0]], history.Frequent(items, 1));

        // The history is stored in Root, beside the Data folder, not inside it.
        Assert.Equal(Path.Combine(temp.Root, "UsageHistory.json"), history.StorageFile);
        var (reloaded, _) = Load(temp);
        reloaded.Data.Items.Clear();
        // The reloaded repository gets the original items back so that the stored Ids match, and
        // the counts read from disk still rank items[0] first.
        reloaded.Data.Items.AddRange(items);
        Assert.Equal([items[0], items[1]], UsageHistoryService.For(reloaded).Frequent(items));
    }

    [Fact]
    public void NothingIsRecordedWhenTrackingIsOffOrTheSchemaIsUnknown()
    {
        using var temp = new TempRoot();
        var (repository, items) = Load(temp);
        repository.Data.Settings.TrackAppUsage = false;
        var history = UsageHistoryService.For(repository);
        // With tracking off, nothing is recorded and the file is not created.
        Assert.False(history.RecordSuccessfulLaunch(items[0].Id));
        Assert.False(File.Exists(history.StorageFile));

        // A schema version 2 file is neither recorded into nor rewritten; Clear succeeds, and
        // after it recording works again.
        const string future = """{ "schemaVersion": 2, "entries": [] }""";
        File.WriteAllText(history.StorageFile, future);
        var (next, nextItems) = Load(temp);
        var guarded = UsageHistoryService.For(next);
        Assert.False(guarded.RecordSuccessfulLaunch(nextItems[0].Id));
        Assert.Equal(future, File.ReadAllText(guarded.StorageFile));
        Assert.True(guarded.Clear());
        Assert.True(guarded.RecordSuccessfulLaunch(nextItems[0].Id));
    }
}
