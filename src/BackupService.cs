using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AppSphere;

/// <summary>Safely creates and restores complete AppSphere backup archives.</summary>
public sealed class BackupService
{
    private const string FormatName = "AppSphere.Backup";
    private const int FormatVersion = 1;
    private const string ManifestEntry = "manifest.json";
    private const string DataEntry = "data/appsphere.json";
    private const int MaxItems = 10000;
    private const int MaxEntries = 20002;
    private const long MaxArchiveBytes = 512L * 1024 * 1024;
    private const long MaxExpandedBytes = 256L * 1024 * 1024;
    private const int MaxJsonBytes = 8 * 1024 * 1024;
    private const int MaxManifestBytes = 4 * 1024 * 1024;
    private const int MaxIconBytes = 8 * 1024 * 1024;
    private const int MaxShortcutBytes = 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        MaxDepth = 32,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly AppRepository _repository;

    public BackupService(AppRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>Creates a versioned .zip backup from a consistent snapshot of the launcher data.</summary>
    public BackupSummary CreateBackup(string path)
    {
        lock (_repository.SyncRoot)
        {
            var destination = Path.GetFullPath(path);
            if (!string.Equals(Path.GetExtension(destination), ".zip", StringComparison.OrdinalIgnoreCase)) throw Invalid("备份文件必须使用 .zip 扩展名。");
            ValidateData(_repository.Data);
            var data = CloneData(_repository.Data);
            var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var manifest = new BackupManifest { CreatedUtc = DateTime.UtcNow, ItemCount = data.Items.Count, PageCount = data.Pages.Count, FolderCount = data.Folders.Count };
            foreach (var item in data.Items)
            {
                item.ShortcutPath = CaptureAsset(item.ShortcutPath, "shortcut", assets, manifest);
                item.IconPath = CaptureAsset(item.IconPath, "icon", assets, manifest);
            }
            var dataBytes = JsonSerializer.SerializeToUtf8Bytes(data, JsonOptions);
            if (dataBytes.Length > MaxJsonBytes) throw Invalid("启动台数据超过备份大小限制。");
            manifest.DataSha256 = Hash(dataBytes);
            var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
            if (manifestBytes.Length > MaxManifestBytes || assets.Values.Sum(x => (long)x.Length) + dataBytes.Length + manifestBytes.Length > MaxExpandedBytes) throw Invalid("备份内容超过 256 MB 大小限制。");
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw Invalid("备份位置无效。"));
            var temporary = destination + ".pending-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    {
                        WriteEntry(archive, ManifestEntry, manifestBytes);
                        WriteEntry(archive, DataEntry, dataBytes);
                        foreach (var pair in assets) WriteEntry(archive, pair.Key, pair.Value);
                    }
                    stream.Flush(true);
                }
                Compatibility.ReplaceFile(temporary, destination);
            }
            finally { DeleteOwnFile(temporary); }
            return Summary(manifest);
        }
    }

    /// <summary>Validates a backup without modifying the current launcher data.</summary>
    public BackupInspection InspectBackup(string path)
    {
        var backup = ReadAndValidate(path);
        return new BackupInspection { ItemCount = backup.Data.Items.Count, PageCount = backup.Data.Pages.Count, FolderCount = backup.Data.Folders.Count, MissingAssetCount = backup.Manifest.MissingAssetCount, CreatedUtc = backup.Manifest.CreatedUtc, ThemeId = backup.Data.Settings.ThemeId, Fingerprint = backup.Fingerprint };
    }

    /// <summary>Creates a pre-restore safety backup, atomically restores private assets and launcher data.</summary>
    public BackupRestoreResult RestoreBackup(string path, string? expectedFingerprint = null)
    {
        var backup = ReadAndValidate(path);
        if (expectedFingerprint is not null && !string.Equals(expectedFingerprint, backup.Fingerprint, StringComparison.Ordinal)) throw Invalid("备份文件在预览后已发生变化，请重新选择并确认。");
        lock (_repository.SyncRoot)
        {
            EnsureNoReparsePoints(_repository.StorageDirectory);
            EnsureNoReparsePoints(_repository.StorageShortcutDirectory);
            EnsureNoReparsePoints(_repository.StorageIconDirectory);
            var backupRoot = Path.Combine(_repository.StorageRootDirectory, "Backups");
            EnsureNoReparsePoints(backupRoot);
            var safetyPath = Path.Combine(backupRoot, "before-restore-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".zip");
            CreateBackup(safetyPath);
            var folderName = Guid.NewGuid().ToString("N");
            var assetPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var created = new List<string>();
            try
            {
                foreach (var asset in backup.Manifest.Assets)
                {
                    var bucket = asset.Kind == "icon" ? _repository.StorageIconDirectory : _repository.StorageShortcutDirectory;
                    var directory = Path.Combine(bucket, "Restored", folderName);
                    EnsureNoReparsePoints(directory);
                    Directory.CreateDirectory(directory);
                    EnsureNoReparsePoints(directory);
                    var destination = Path.Combine(directory, Path.GetFileName(asset.Path));
                    using (var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        created.Add(destination);
                        var bytes = backup.Assets[asset.Path];
                        stream.Write(bytes);
                        stream.Flush(true);
                    }
                    assetPaths.Add(asset.Path, destination);
                }
                foreach (var item in backup.Data.Items)
                {
                    if (item.ShortcutPath.Length > 0) item.ShortcutPath = assetPaths[item.ShortcutPath];
                    if (item.IconPath.Length > 0) item.IconPath = assetPaths[item.IconPath];
                }
                var missing = CountMissingTargets(backup.Data);
                _repository.ReplaceData(backup.Data);
                return new BackupRestoreResult { SafetyBackupPath = safetyPath, MissingTargetCount = missing, ItemCount = backup.Data.Items.Count, PageCount = backup.Data.Pages.Count, FolderCount = backup.Data.Folders.Count, MissingAssetCount = backup.Manifest.MissingAssetCount };
            }
            catch
            {
                foreach (var file in created) DeleteOwnFile(file);
                throw;
            }
        }
    }

    private string CaptureAsset(string source, string kind, Dictionary<string, byte[]> assets, BackupManifest manifest)
    {
        if (source.Length == 0) return "";
        byte[] bytes;
        string extension;
        try
        {
            var full = Path.GetFullPath(source);
            var root = kind == "icon" ? _repository.StorageIconDirectory : _repository.StorageShortcutDirectory;
            if (!IsWithin(full, root)) throw Invalid("仅备份 AppSphere 自有资产。");
            EnsureNoReparsePoints(full);
            extension = Path.GetExtension(full).ToLowerInvariant();
            if ((kind == "icon" && extension != ".png") || (kind != "icon" && extension != ".lnk" && extension != ".url")) throw Invalid("资产文件类型无效。");
            using var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
            bytes = ReadBounded(file, kind == "icon" ? MaxIconBytes : MaxShortcutBytes, file.Length);
            ValidateAssetBytes(bytes, extension);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            manifest.MissingAssetCount++;
            return "";
        }
        var hash = Hash(bytes);
        var entry = "assets/" + (kind == "icon" ? "icons/" : "shortcuts/") + hash + extension;
        if (!assets.ContainsKey(entry))
        {
            if (assets.Values.Sum(x => (long)x.Length) + bytes.Length > MaxExpandedBytes) throw Invalid("备份内容超过 256 MB 大小限制。");
            assets.Add(entry, bytes);
            manifest.Assets.Add(new BackupAsset { Path = entry, Kind = kind, Size = bytes.Length, Sha256 = hash });
        }
        return entry;
    }

    private static ValidatedBackup ReadAndValidate(string path)
    {
        using var stream = new FileStream(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > MaxArchiveBytes) throw Invalid("备份文件超过 512 MB 大小限制。");
        var rawEntryCount = PreflightZip(stream);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
        if (archive.Entries.Count != rawEntryCount || archive.Entries.Count < 2 || archive.Entries.Count > MaxEntries) throw Invalid("备份内文件数量无效。");
        var names = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var entry in archive.Entries)
        {
            ValidateEntryName(entry.FullName);
            if (names.ContainsKey(entry.FullName)) throw Invalid("备份包含重复文件名。");
            if ((entry.ExternalAttributes & 0x400) != 0 || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw Invalid("备份不能包含链接文件。");
            expanded = checked(expanded + entry.Length);
            if (entry.Length < 0 || expanded > MaxExpandedBytes) throw Invalid("备份解压内容超过 256 MB 大小限制。");
            names.Add(entry.FullName, entry);
        }
        if (!names.TryGetValue(ManifestEntry, out var manifestEntry) || !names.TryGetValue(DataEntry, out var dataEntry)) throw Invalid("这不是 AppSphere 备份，缺少清单或启动台数据。");
        var manifestBytes = ReadEntry(manifestEntry, MaxManifestBytes);
        using var manifestDocument = ParseJson(manifestBytes);
        ValidateShape(manifestDocument.RootElement, typeof(BackupManifest), nameof(BackupManifest.Format), nameof(BackupManifest.FormatVersion), nameof(BackupManifest.DataVersion), nameof(BackupManifest.CreatedUtc), nameof(BackupManifest.DataSha256), nameof(BackupManifest.ItemCount), nameof(BackupManifest.PageCount), nameof(BackupManifest.FolderCount), nameof(BackupManifest.MissingAssetCount), nameof(BackupManifest.Assets));
        var manifest = JsonSerializer.Deserialize<BackupManifest>(manifestBytes, JsonOptions) ?? throw Invalid("备份清单为空。");
        if (manifest.Format != FormatName || manifest.FormatVersion != FormatVersion || manifest.DataVersion != 1) throw Invalid("暂不支持此备份版本，请使用创建该备份的 AppSphere 版本或更新版本。");
        if (manifest.CreatedUtc.Kind != DateTimeKind.Utc || manifest.CreatedUtc == DateTime.MinValue || manifest.Assets is null) throw Invalid("备份清单的日期或资产清单无效。");
        var dataBytes = ReadEntry(dataEntry, MaxJsonBytes);
        if (!IsHash(manifest.DataSha256) || !string.Equals(Hash(dataBytes), manifest.DataSha256, StringComparison.OrdinalIgnoreCase)) throw Invalid("启动台数据校验失败，备份可能已损坏。");
        using var dataDocument = ParseJson(dataBytes);
        ValidateDataJson(dataDocument.RootElement);
        var data = JsonSerializer.Deserialize<AppData>(dataBytes, JsonOptions) ?? throw Invalid("启动台数据为空。");
        ValidateData(data);
        if (manifest.ItemCount != data.Items.Count || manifest.PageCount != data.Pages.Count || manifest.FolderCount != data.Folders.Count || manifest.MissingAssetCount < 0 || manifest.MissingAssetCount > data.Items.Count * 2) throw Invalid("备份清单与启动台内容不一致。");
        if (manifest.Assets.Count + 2 != names.Count) throw Invalid("备份包含未声明的文件，或缺少资产文件。");
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var assetsElement = Property(manifestDocument.RootElement, nameof(BackupManifest.Assets));
        if (assetsElement.ValueKind != JsonValueKind.Array) throw Invalid("资产清单格式无效。");
        foreach (var assetElement in assetsElement.EnumerateArray()) ValidateShape(assetElement, typeof(BackupAsset), nameof(BackupAsset.Path), nameof(BackupAsset.Kind), nameof(BackupAsset.Size), nameof(BackupAsset.Sha256));
        foreach (var asset in manifest.Assets)
        {
            if (asset is null || !IsHash(asset.Sha256) || (asset.Kind != "icon" && asset.Kind != "shortcut")) throw Invalid("资产记录无效。");
            var extension = Path.GetExtension(asset.Path)?.ToLowerInvariant() ?? "";
            if ((asset.Kind == "icon" && extension != ".png") || (asset.Kind != "icon" && extension != ".lnk" && extension != ".url")) throw Invalid("资产文件类型无效。");
            var expectedPath = "assets/" + (asset.Kind == "icon" ? "icons/" : "shortcuts/") + asset.Sha256.ToLowerInvariant() + extension;
            if (!string.Equals(asset.Path, expectedPath, StringComparison.Ordinal) || kinds.ContainsKey(asset.Path) || !names.TryGetValue(asset.Path, out var assetEntry)) throw Invalid("资产引用无效或重复。");
            if (asset.Size != assetEntry.Length || asset.Size <= 0) throw Invalid("资产文件大小与清单不一致。");
            var bytes = ReadEntry(assetEntry, asset.Kind == "icon" ? MaxIconBytes : MaxShortcutBytes);
            if (!string.Equals(Hash(bytes), asset.Sha256, StringComparison.OrdinalIgnoreCase)) throw Invalid("资产文件校验失败。");
            ValidateAssetBytes(bytes, extension);
            assets.Add(asset.Path, bytes);
            kinds.Add(asset.Path, asset.Kind);
        }
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in data.Items)
        {
            ValidateAssetReference(item.IconPath, "icon", kinds, referenced);
            ValidateAssetReference(item.ShortcutPath, "shortcut", kinds, referenced);
        }
        if (referenced.Count != assets.Count) throw Invalid("备份包含未被任何项目引用的资产。");
        return new ValidatedBackup { Manifest = manifest, Data = data, Assets = assets, Fingerprint = Hash(manifestBytes) };
    }

    internal static void ValidateData(AppData data)
    {
        if (data.Version != 1) throw Invalid("暂不支持此启动台数据版本。");
        if (data.Pages is null || data.Items is null || data.Folders is null || data.Settings is null || data.Pages.Count < 1 || data.Pages.Count > 1000 || data.Items.Count > MaxItems || data.Folders.Count > MaxItems) throw Invalid("启动台数据结构或项目数量无效。");
        var ids = new HashSet<Guid>();
        var pageIds = new HashSet<Guid>();
        var pageOrders = new HashSet<int>();
        foreach (var page in data.Pages)
        {
            if (page is null || page.Id == Guid.Empty || !ids.Add(page.Id) || page.Order < 0 || !pageOrders.Add(page.Order)) throw Invalid("页面标识或排序无效。");
            CheckString(page.Name, 1024);
            pageIds.Add(page.Id);
        }
        var folders = new Dictionary<Guid, LauncherFolder>();
        var positions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var folder in data.Folders)
        {
            if (folder is null || folder.Id == Guid.Empty || !ids.Add(folder.Id) || !pageIds.Contains(folder.PageId)) throw Invalid("文件夹标识或所属页面无效。");
            CheckString(folder.Name, 1024);
            CheckPosition(positions, folder.PageId, folder.Position);
            folders.Add(folder.Id, folder);
        }
        foreach (var item in data.Items)
        {
            if (item is null || item.Id == Guid.Empty || !ids.Add(item.Id) || !pageIds.Contains(item.PageId) || !Enum.IsDefined(typeof(LauncherItemKind), item.Kind)) throw Invalid("应用标识、类型或所属页面无效。");
            if (item.FolderId is Guid folderId && (!folders.TryGetValue(folderId, out var folder) || folder.PageId != item.PageId)) throw Invalid("应用的文件夹关系无效。");
            CheckPosition(positions, item.FolderId ?? item.PageId, item.Position);
            CheckString(item.Name, 1024);
            foreach (var value in new[] { item.SourcePath, item.ShortcutPath, item.Target, item.Arguments, item.WorkingDirectory, item.IconPath }) CheckString(value, 32768);
            if (item.SearchAliases is List<string> aliases)
            {
                if (aliases.Count > 64) throw Invalid("搜索别名列表无效。");
                foreach (var alias in aliases) CheckString(alias, 256);
            }
            else throw Invalid("搜索别名列表无效。");
        }
        var settings = data.Settings;
        if (!Enum.IsDefined(typeof(DockEdge), settings.DockEdge) || !ValidRatio(settings.OrbLeftRatio) || !ValidRatio(settings.OrbTopRatio)) throw Invalid("悬浮球设置无效。");
        CheckString(settings.ThemeId, 64);
        CheckString(settings.HotkeyKey, 64);
        var validHotkey = settings.HotkeyKey == "Space" || (settings.HotkeyKey.Length == 1 && settings.HotkeyKey[0] is >= 'A' and <= 'Z') || (settings.HotkeyKey.Length >= 2 && settings.HotkeyKey[0] == 'F' && int.TryParse(settings.HotkeyKey[1..], out var hotkeyFunctionNumber) && hotkeyFunctionNumber is >= 1 and <= 12 && settings.HotkeyKey == "F" + hotkeyFunctionNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!validHotkey || (settings.HotkeyEnabled && !settings.HotkeyCtrl && !settings.HotkeyAlt && !settings.HotkeyShift && !settings.HotkeyWin)) throw Invalid("全局快捷键设置无效，请使用修饰键与 Space、字母或 F1–F12 的组合。");
        CheckString(settings.OrbMonitor, 1024);
        if (!DisplayPreferences.InRange(settings.OrbSize, 48, 128) ||
            !DisplayPreferences.InRange(settings.LauncherIconSize, 48, 128) ||
            !DisplayPreferences.InRange(settings.LauncherLabelSize, 11, 22) ||
            !DisplayPreferences.InRange(settings.LauncherSpacing, 8, 48) ||
            !DisplayPreferences.InRange(settings.LauncherContentWidthPercent, 60, 100) ||
            (settings.LauncherColumns != 0 && (settings.LauncherColumns < 3 || settings.LauncherColumns > 10)))
        {
            throw Invalid("屏幕与布局尺寸设置超出支持范围。");
        }
        if (settings.SelectedDisplayIds is null || settings.SelectedDisplayIds.Count > DisplayPreferences.MaxSelectedDisplays ||
            settings.SelectedDisplayIds.Any(id => !DisplayPreferences.IsDisplayIdValid(id)) ||
            settings.SelectedDisplayIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != settings.SelectedDisplayIds.Count ||
            (settings.UseSelectedDisplays && settings.SelectedDisplayIds.Count == 0))
        {
            throw Invalid("显示器选择列表无效。");
        }
        if (settings.DisplayPositions is null || settings.DisplayPositions.Count > DisplayPreferences.MaxRememberedDisplays || settings.DisplayPositions.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != settings.DisplayPositions.Count) throw Invalid("显示器位置记录无效。");
        foreach (var pair in settings.DisplayPositions)
        {
            if (!DisplayPreferences.IsDisplayIdValid(pair.Key) || pair.Value is null || !ValidRatio(pair.Value.LeftRatio) || !ValidRatio(pair.Value.TopRatio) || !Enum.IsDefined(typeof(DockEdge), pair.Value.DockEdge)) throw Invalid("显示器位置记录无效。");
        }
        if (settings.DisplayLayouts is null || settings.DisplayLayouts.Count > DisplayPreferences.MaxRememberedDisplays || settings.DisplayLayouts.Any(pair => !DisplayPreferences.IsDisplayIdValid(pair.Key) || !DisplayPreferences.IsProfileValid(pair.Value))) throw Invalid("显示器布局记录无效。");
        CheckString(data.LastImportMessage, 32768);
    }

    private static void ValidateDataJson(JsonElement root)
    {
        ValidateShape(root, typeof(AppData), nameof(AppData.Version), nameof(AppData.Pages), nameof(AppData.Items), nameof(AppData.Folders), nameof(AppData.Settings));
        ValidateArray(root, nameof(AppData.Pages), typeof(LauncherPage), nameof(LauncherPage.Id), nameof(LauncherPage.Name), nameof(LauncherPage.Order));
        ValidateArray(root, nameof(AppData.Folders), typeof(LauncherFolder), nameof(LauncherFolder.Id), nameof(LauncherFolder.Name), nameof(LauncherFolder.PageId), nameof(LauncherFolder.Position));
        ValidateArray(root, nameof(AppData.Items), typeof(LauncherItem), nameof(LauncherItem.Id), nameof(LauncherItem.Name), nameof(LauncherItem.Kind), nameof(LauncherItem.Target), nameof(LauncherItem.PageId), nameof(LauncherItem.Position), nameof(LauncherItem.IconPath), nameof(LauncherItem.ShortcutPath));
        var settings = Property(root, nameof(AppData.Settings));
        ValidateShape(settings, typeof(AppSettings));
        var positions = Property(settings, nameof(AppSettings.DisplayPositions));
        if (positions.ValueKind != JsonValueKind.Undefined)
        {
            if (positions.ValueKind != JsonValueKind.Object) throw Invalid("显示器位置记录格式无效。");
            foreach (var entry in positions.EnumerateObject()) ValidateShape(entry.Value, typeof(OrbDisplayPosition), nameof(OrbDisplayPosition.LeftRatio), nameof(OrbDisplayPosition.TopRatio), nameof(OrbDisplayPosition.DockEdge));
        }
    }

    private static void ValidateArray(JsonElement root, string name, Type type, params string[] required)
    {
        var value = Property(root, name);
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > MaxItems) throw Invalid("备份中的列表格式无效。");
        foreach (var element in value.EnumerateArray()) ValidateShape(element, type, required);
    }

    private static void ValidateShape(JsonElement element, Type type, params string[] required)
    {
        if (element.ValueKind != JsonValueKind.Object) throw Invalid("备份 JSON 对象格式无效。");
        var properties = new HashSet<string>(type.GetProperties().Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject()) if (!properties.Contains(property.Name)) throw Invalid("备份包含此版本不支持的数据字段。");
        foreach (var name in required) if (Property(element, name).ValueKind == JsonValueKind.Undefined) throw Invalid("备份缺少必要字段：" + name);
    }

    private static JsonDocument ParseJson(byte[] bytes)
    {
        var options = new JsonDocumentOptions { MaxDepth = 32 };
        var document = JsonDocument.Parse(bytes, options);
        try { RejectDuplicateProperties(document.RootElement); return document; }
        catch { document.Dispose(); throw; }
    }

    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!seen.Add(property.Name)) throw Invalid("备份 JSON 包含重复字段。");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var child in element.EnumerateArray()) RejectDuplicateProperties(child);
    }

    private static JsonElement Property(JsonElement element, string name)
    {
        if (element.ValueKind == JsonValueKind.Object) foreach (var property in element.EnumerateObject()) if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return default;
    }

    private static void ValidateEntryName(string name)
    {
        if (name.Length == 0 || name.Length > 200 || name[0] == '/' || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0 || name.IndexOf('\0') >= 0) throw Invalid("备份包含不安全的文件路径。");
        foreach (var part in name.Split('/')) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw Invalid("备份包含不安全的文件路径。");
        if (name != ManifestEntry && name != DataEntry && !name.StartsWith("assets/icons/", StringComparison.Ordinal) && !name.StartsWith("assets/shortcuts/", StringComparison.Ordinal)) throw Invalid("备份包含不支持的文件。");
    }

    private static void ValidateAssetReference(string path, string kind, Dictionary<string, string> kinds, HashSet<string> referenced)
    {
        if (path.Length == 0) return;
        if (!kinds.TryGetValue(path, out var actual) || actual != kind) throw Invalid("启动台引用了清单外的资产。");
        referenced.Add(path);
    }

    private static void ValidateAssetBytes(byte[] bytes, string extension)
    {
        if (extension == ".png")
        {
            byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
            if (bytes.Length < 33 || !bytes.Take(8).SequenceEqual(signature) || Encoding.ASCII.GetString(bytes, 12, 4) != "IHDR") throw Invalid("图标不是有效的 PNG 文件。");
            var width = BigEndian(bytes, 16);
            var height = BigEndian(bytes, 20);
            if (width is < 1 or > 4096 || height is < 1 or > 4096) throw Invalid("图标像素尺寸超出限制。");
        }
        else if (extension == ".lnk")
        {
            byte[] header = [0x4C, 0, 0, 0, 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46];
            if (bytes.Length < 76 || !bytes.Take(20).SequenceEqual(header)) throw Invalid("快捷方式文件格式无效。");
        }
        else if (extension == ".url")
        {
            using var stream = new MemoryStream(bytes, false);
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            var text = reader.ReadToEnd();
            if (text.IndexOf('\0') >= 0 || text.IndexOf("[InternetShortcut]", StringComparison.OrdinalIgnoreCase) < 0 || !text.Split('\n').Any(line => line.TrimStart().StartsWith("URL=", StringComparison.OrdinalIgnoreCase))) throw Invalid("网址快捷方式格式无效。");
        }
        else throw Invalid("不支持的资产格式。");
    }

    private static uint BigEndian(byte[] bytes, int offset) => ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];

    private static void CheckPosition(HashSet<string> positions, Guid container, int position)
    {
        if (position < 0 || position > 1_000_000 || !positions.Add(container.ToString("N") + ":" + position)) throw Invalid("项目排序包含重复或无效的位置。");
    }

    private static void CheckString(string? value, int maximum) { if (value is null || value.Length > maximum || value.IndexOf('\0') >= 0) throw Invalid("备份包含无效的文字字段。"); }
    private static bool ValidRatio(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value is >= 0 and <= 1;
    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(x => x is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    private static AppData CloneData(AppData data) => JsonSerializer.Deserialize<AppData>(JsonSerializer.SerializeToUtf8Bytes(data, JsonOptions), JsonOptions)!;
    private static string Hash(byte[] bytes) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    private static byte[] ReadEntry(ZipArchiveEntry entry, int maximum) { using var stream = entry.Open(); return ReadBounded(stream, maximum, entry.Length); }

    private static int PreflightZip(FileStream input)
    {
        if (input.Length < 22) throw Invalid("备份文件不是完整的 ZIP。");
        var search = (int)Math.Min(input.Length, 65_557);
        var buffer = new byte[search];
        input.Position = input.Length - search;
        var read = 0;
        while (read < search) { var count = input.Read(buffer, read, search - read); if (count == 0) throw Invalid("备份文件内容不完整。"); read += count; }
        for (var offset = search - 22; offset >= 0; offset--)
        {
            if (buffer[offset] != 0x50 || buffer[offset + 1] != 0x4B || buffer[offset + 2] != 0x05 || buffer[offset + 3] != 0x06 || offset + 22 + Little16(buffer, offset + 20) != search) continue;
            var disk = Little16(buffer, offset + 4);
            var directoryDisk = Little16(buffer, offset + 6);
            var diskEntries = Little16(buffer, offset + 8);
            var total = Little16(buffer, offset + 10);
            var directorySize = Little32(buffer, offset + 12);
            var directoryOffset = Little32(buffer, offset + 16);
            if (disk != 0 || directoryDisk != 0 || diskEntries != total || total < 2 || total > MaxEntries || directorySize > 8 * 1024 * 1024 || directoryOffset == uint.MaxValue || (long)directoryOffset + directorySize != input.Length - search + offset) throw Invalid("备份 ZIP 的目录、分卷或文件数量不受支持。");
            input.Position = 0;
            return total;
        }
        throw Invalid("备份缺少有效的 ZIP 目录。");
    }

    private static ushort Little16(byte[] bytes, int offset) => (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
    private static uint Little32(byte[] bytes, int offset) => (uint)(bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24));

    private static byte[] ReadBounded(Stream input, int maximum, long expected)
    {
        if (expected is < 0 or > int.MaxValue || expected > maximum) throw Invalid("备份中的单个文件超过大小限制。");
        using var output = new MemoryStream((int)expected);
        var buffer = new byte[81_920];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (output.Length + read > maximum || output.Length + read > expected) throw Invalid("备份文件展开大小与记录不符。");
            output.Write(buffer, 0, read);
        }
        if (output.Length != expected) throw Invalid("备份文件内容不完整。");
        return output.ToArray();
    }

    private static void WriteEntry(ZipArchive archive, string name, byte[] bytes)
    {
        using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open(); stream.Write(bytes, 0, bytes.Length);
    }

    private static bool IsWithin(string path, string directory) => path.StartsWith(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static void EnsureNoReparsePoints(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw Invalid("备份与恢复不能通过符号链接或目录联接访问资产。");
        }
    }

    private static int CountMissingTargets(AppData data)
    {
        var missing = 0;
        foreach (var item in data.Items)
        {
            if (item.Kind == LauncherItemKind.Url || item.Kind == LauncherItemKind.ShellLocation) continue;
            var looksLocal = item.Target.Length >= 3 && char.IsLetter(item.Target[0]) && item.Target[1] == ':' && (item.Target[2] == '\\' || item.Target[2] == '/');
            if (looksLocal)
            {
                try { var driveType = new DriveInfo(Path.GetPathRoot(item.Target)!).DriveType; looksLocal = driveType is not DriveType.Network and not DriveType.Unknown and not DriveType.NoRootDirectory; }
                catch { looksLocal = false; }
            }
            if (looksLocal && (item.Kind == LauncherItemKind.Folder ? Directory.Exists(item.Target) : File.Exists(item.Target))) continue;
            missing++;
        }
        return missing;
    }

    private static void DeleteOwnFile(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    private static InvalidDataException Invalid(string message) => new(message);
    private static BackupSummary Summary(BackupManifest manifest) => new() { ItemCount = manifest.ItemCount, PageCount = manifest.PageCount, FolderCount = manifest.FolderCount, MissingAssetCount = manifest.MissingAssetCount };

    private sealed class ValidatedBackup
    {
        public BackupManifest Manifest { get; set; } = new();
        public AppData Data { get; set; } = new();
        public Dictionary<string, byte[]> Assets { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string Fingerprint { get; set; } = "";
    }

    private sealed class BackupManifest
    {
        public string Format { get; set; } = FormatName;
        public int FormatVersion { get; set; } = BackupService.FormatVersion;
        public int DataVersion { get; set; } = 1;
        public DateTime CreatedUtc { get; set; }
        public string DataSha256 { get; set; } = "";
        public int ItemCount { get; set; }
        public int PageCount { get; set; }
        public int FolderCount { get; set; }
        public int MissingAssetCount { get; set; }
        public List<BackupAsset> Assets { get; set; } = new();
    }

    private sealed class BackupAsset
    {
        public string Path { get; set; } = "";
        public string Kind { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }
}
