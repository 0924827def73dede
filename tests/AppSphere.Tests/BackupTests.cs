/*
 * Backup and restore through BackupService: an archive with an icon asset and the newer settings
 * round-trips, a changed archive or preview is refused, and ValidateData's rules.
 */
using System.IO;
using System.IO.Compression;

namespace AppSphere.Tests;

public class BackupTests
{
    // Smallest shape the icon check accepts: signature, IHDR, 1 x 1 pixels.
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0, 0, 0, 0, 0];

    /// <summary>
    /// Loads a fresh repository, adds one URL item on its first page, lets the test change it,
    /// saves it and archives it to Root/backup.zip. It then empties the items and saves again, so a
    /// restore that brings the item back can only have read it from the archive. It returns the
    /// same repository instance so that tests can check its in-memory state after a restore.
    /// </summary>
    private static (AppRepository Repository, BackupService Service, string Archive) Backup(TempRoot temp, Action<AppRepository> setUp)
    {
        var repository = temp.Load();
        var item = TempRoot.Url("https://example.com/", "Site");
        item.PageId = repository.Data.Pages[0].Id;
        repository.Data.Items.Add(item);
        setUp(repository);
        repository.Save();
        var service = new BackupService(repository);
        var archive = Path.Combine(temp.Root, "backup.zip");
        service.CreateBackup(archive);
        // Because this cleared layout is saved before any restore, the safety backup taken during
        // a restore holds no items, which the first test checks.
        repository.Data.Items.Clear();
        repository.Save();
        return (repository, service, archive);
    }

    [Fact]
    public void BackupIsInspectedAndRestoredWithAssetsAndSettings()
    {
        using var temp = new TempRoot();
        var (repository, service, archive) = Backup(temp, repository =>
        {
            var icon = Path.Combine(repository.StorageIconDirectory, "site.png");
            File.WriteAllBytes(icon, Png);
            repository.Data.Items[0].IconPath = icon;
            repository.Data.Settings.TrackAppUsage = false;
            repository.Data.Settings.DisplayLayouts["DISPLAY2"] = new DisplayLayoutProfile { OrbSize = 96 };
        });
        var inspection = service.InspectBackup(archive);
        // The expected counts are the one added item, the single default page, and no missing
        // assets because the icon file went into the archive.
        Assert.Equal((1, 1, 0), (inspection.ItemCount, inspection.PageCount, inspection.MissingAssetCount));

        // The restore is given the fingerprint from the inspection, which ties it to the archive
        // that was previewed.
        var result = service.RestoreBackup(archive, inspection.Fingerprint);
        Assert.Equal((1, 0), (result.ItemCount, result.MissingTargetCount));
        // The safety backup holds the layout saved just before the restore, which had been emptied
        // by Backup, so it has zero items; it is written under temp.Root.
        Assert.Equal(0, service.InspectBackup(result.SafetyBackupPath).ItemCount);
        Assert.StartsWith(temp.Root, result.SafetyBackupPath);
        var item = Assert.Single(temp.Load().Data.Items);
        // The icon is restored into a Restored subfolder of the icon directory, not to the path it
        // had when the backup was made.
        Assert.StartsWith(Path.Combine(repository.StorageIconDirectory, "Restored"), item.IconPath);
        Assert.Equal(Png, File.ReadAllBytes(item.IconPath));
        Assert.False(repository.Data.Settings.TrackAppUsage);
        // The layout was stored under "DISPLAY2" and is read back with "display2", so this lookup
        // does not depend on case.
        Assert.Equal(96, DisplayPreferences.GetOrbSize(repository.Data.Settings, "display2"));
        Assert.False(repository.CanUndo);
    }

    [Fact]
    public void ChangedArchiveOrPreviewIsRefused()
    {
        using var temp = new TempRoot();
        var (repository, service, archive) = Backup(temp, _ => { });
        // A fingerprint made of 64 '0' characters, not taken from an inspection, must be refused.
        // The items stay empty and no Backups folder appears, so the refusal comes before any
        // safety backup is written.
        Assert.Throws<InvalidDataException>(() => service.RestoreBackup(archive, new string('0', 64)));
        Assert.Empty(repository.Data.Items);
        Assert.False(Directory.Exists(Path.Combine(temp.Root, "Backups")));

        // The data entry is rewritten with "Site" replaced by "Evil" while the rest of the archive
        // stays the same, so inspection has to detect the change from the content alone.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("data/appsphere.json")!;
            string json;
            using (var reader = new StreamReader(entry.Open())) json = reader.ReadToEnd();
            // The old entry is deleted and a new one is created, so the new entry holds only the
            // edited text.
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("data/appsphere.json").Open());
            writer.Write(json.Replace("Site", "Evil"));
        }
        var error = Assert.Throws<InvalidDataException>(() => service.InspectBackup(archive));
        Assert.Contains("校验失败", error.Message);
    }

    [Fact]
    public void ValidationRejectsBrokenLayoutAndSettings()
    {
        // One page, one folder on that page, and one item inside the folder: the smallest data
        // that passes validation.
        static AppData Valid()
        {
            var page = new LauncherPage();
            var folder = new LauncherFolder { PageId = page.Id };
            return new AppData { Pages = [page], Folders = [folder], Items = [new LauncherItem { PageId = page.Id, FolderId = folder.Id }] };
        }
        static void Rejects(string reason, Action<AppData> change)
        {
            var data = Valid();
            change(data);
            Assert.Contains(reason, Assert.Throws<InvalidDataException>(() => BackupService.ValidateData(data)).Message);
        }
        // With the hotkey turned off, having no modifier is accepted; the first Rejects call shows
        // that the same modifiers are refused while the hotkey is on.
        var unbound = Valid();
        unbound.Settings.HotkeyEnabled = unbound.Settings.HotkeyCtrl = unbound.Settings.HotkeyAlt = false;
        BackupService.ValidateData(unbound);

        // Each Rejects call breaks one rule on fresh valid data and expects the thrown message to
        // contain the given text.
        Rejects("快捷键", d => d.Settings.HotkeyCtrl = d.Settings.HotkeyAlt = false);
        Rejects("快捷键", d => d.Settings.HotkeyKey = "F13");
        Rejects("尺寸", d => d.Settings.LauncherColumns = 11);
        // Turns on selected displays while the selection list stays empty.
        Rejects("选择", d => d.Settings.UseSelectedDisplays = true);
        Rejects("位置记录", d => d.Settings.DisplayPositions["A"] = new OrbDisplayPosition { TopRatio = 2 });
        Rejects("布局记录", d => d.Settings.DisplayLayouts["A"] = new DisplayLayoutProfile { OrbSize = 300 });
        // Adds a second page left at the default Order; the next case gives its page Order 1 so
        // that only the folder rule fails there.
        Rejects("页面", d => d.Pages.Add(new LauncherPage()));
        // Moves the item to a second page while it still belongs to a folder on the first page.
        Rejects("文件夹关系", d =>
        {
            d.Pages.Add(new LauncherPage { Order = 1 });
            d.Items[0].PageId = d.Pages[1].Id;
        });
        // Adds a second item with the same page and folder and the default position, so two items
        // share one slot.
        Rejects("重复或无效的位置", d => d.Items.Add(new LauncherItem { PageId = d.Pages[0].Id, FolderId = d.Folders[0].Id }));
    }
}
