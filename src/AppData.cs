/*
 * Defines the persisted launcher state that is serialized with System.Text.Json. One AppData root
 * holds the pages, items, folders and a settings object. Items and folders point at a page through
 * PageId. An item sits inside a folder when FolderId is set and otherwise directly on the page,
 * and Position orders the entries within that container. Enum properties carry
 * JsonStringEnumConverter, so they are stored as member names rather than numbers, and renaming an
 * enum member changes what is written and read back.
 */
using System.Text.Json.Serialization;

namespace AppSphere;

public sealed class AppData
{
    public int Version { get; set; } = 1;
    public bool ImportCompleted { get; set; }
    public int IconCacheVersion { get; set; }
    public string LastImportMessage { get; set; } = "";
    /// <summary>
    /// When the JSON omits one of these properties, the initialiser value stays, so a fresh or
    /// partial AppData starts with empty lists rather than null.
    /// </summary>
    public List<LauncherPage> Pages { get; set; } = [];
    public List<LauncherItem> Items { get; set; } = [];
    public List<LauncherFolder> Folders { get; set; } = [];
    public AppSettings Settings { get; set; } = new();
}

public sealed class LauncherPage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "启动台";
    public int Order { get; set; }
}

public sealed class LauncherItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public LauncherItemKind Kind { get; set; }
    public string Name { get; set; } = "应用";
    public List<string> SearchAliases { get; set; } = [];
    public string SourcePath { get; set; } = "";
    public string ShortcutPath { get; set; } = "";
    public string Target { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconPath { get; set; } = "";
    /// <summary>
    /// Refers to a LauncherPage.Id and stays Guid.Empty until assigned.
    /// </summary>
    public Guid PageId { get; set; }
    /// <summary>
    /// Null places the item directly on its page; otherwise this is a LauncherFolder.Id and
    /// Position counts within that folder, whose children the importer numbers from 0.
    /// </summary>
    public Guid? FolderId { get; set; }
    public int Position { get; set; }
}

public sealed class LauncherFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "新文件夹";
    public Guid PageId { get; set; }
    public int Position { get; set; }
}

public sealed class AppSettings
{
    public double OrbSize { get; set; } = 72;
    public double LauncherIconSize { get; set; } = 88;
    public double LauncherLabelSize { get; set; } = 14;
    public double LauncherSpacing { get; set; } = 24;
    public int LauncherColumns { get; set; }
    public double LauncherContentWidthPercent { get; set; } = 90;
    public string ThemeId { get; set; } = "Light";
    public bool ReduceMotion { get; set; }
    public bool EnhancedOrbTopmost { get; set; } = true;
    public double OrbLeftRatio { get; set; } = 1;
    public double OrbTopRatio { get; set; } = .5;
    public string OrbMonitor { get; set; } = "";
    public bool OrbPositionLocked { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DockEdge DockEdge { get; set; } = DockEdge.Right;
    public bool SettingsWindowAlwaysOnTop { get; set; }
    public bool UseSelectedDisplays { get; set; }
    public List<string> SelectedDisplayIds { get; set; } = [];
    /// <summary>
    /// A newly constructed instance compares display keys case-insensitively.
    /// </summary>
    public Dictionary<string, OrbDisplayPosition> DisplayPositions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool HotkeyEnabled { get; set; } = true;
    public bool HotkeyCtrl { get; set; } = true;
    public bool HotkeyAlt { get; set; } = true;
    public bool HotkeyShift { get; set; }
    public bool HotkeyWin { get; set; }
    public string HotkeyKey { get; set; } = "Space";
    public bool CheckUpdatesOnStartup { get; set; } = true;
    public DateTime? LastUpdateCheckUtc { get; set; }
    public bool TrackAppUsage { get; set; } = true;
    public Dictionary<string, DisplayLayoutProfile> DisplayLayouts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// MemberwiseClone copies only the top level, so the copy shares SelectedDisplayIds,
    /// DisplayPositions and DisplayLayouts with the original; mutating those through the copy
    /// changes both, so assign new collections instead.
    /// </summary>
    public AppSettings ShallowCopy() => (AppSettings)MemberwiseClone();
}

/// <summary>
/// Per-display orb placement, with the same defaults as the orb fields on AppSettings.
/// </summary>
public sealed class OrbDisplayPosition
{
    public double LeftRatio { get; set; } = 1;
    public double TopRatio { get; set; } = .5;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DockEdge DockEdge { get; set; } = DockEdge.Right;
}

/// <summary>
/// Per-display copy of the six layout fields of AppSettings, with matching defaults, stored in
/// DisplayLayouts.
/// </summary>
public sealed class DisplayLayoutProfile
{
    public double OrbSize { get; set; } = 72;
    public double LauncherIconSize { get; set; } = 88;
    public double LauncherLabelSize { get; set; } = 14;
    public double LauncherSpacing { get; set; } = 24;
    public int LauncherColumns { get; set; }
    public double LauncherContentWidthPercent { get; set; } = 90;
}
