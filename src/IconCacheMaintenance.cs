/*
 * Rebuilds cached icons for every repository item by extracting from a source picked by item kind
 * into the storage icon directory. It returns how many items had IconPath replaced.
 */
using System;
using System.IO;

namespace AppSphere;

internal static class IconCacheMaintenance
{
    public static int RefreshAll(AppRepository repository)
    {
        int refreshed = 0;
        foreach (var item in repository.Data.Items)
        {
            string source = ResolveIconSource(item);
            // Shell locations skip the existence check, since their source path need not be a file
            // or directory.
            if (string.IsNullOrWhiteSpace(source) ||
                (item.Kind != LauncherItemKind.ShellLocation && !File.Exists(source) && !Directory.Exists(source))) continue;

            string? cachedIcon = ShellIconExtractor.Extract(source, item.Id, repository.StorageIconDirectory);
            // A failed extraction leaves the item's existing IconPath untouched and does not
            // count.
            if (string.IsNullOrWhiteSpace(cachedIcon)) continue;

            item.IconPath = cachedIcon;
            refreshed++;
        }
        return refreshed;
    }

    private static string ResolveIconSource(LauncherItem item)
    {
        if (item.Kind == LauncherItemKind.Url)
        {
            return File.Exists(item.ShortcutPath) ? item.ShortcutPath : item.SourcePath;
        }
        if (item.Kind == LauncherItemKind.Executable) return item.Target;
        if (item.Kind == LauncherItemKind.Folder) return item.Target;
        if (item.Kind == LauncherItemKind.ShellLocation) return item.SourcePath;

        // For shortcut-like kinds, the icon file named inside the shortcut is preferred. The
        // source path is tried first, then the stored shortcut copy. Read errors or a missing icon
        // fall back to the target.
        try
        {
            var shortcutPath = File.Exists(item.SourcePath) ? item.SourcePath : item.ShortcutPath;
            if (File.Exists(shortcutPath))
            {
                var info = ShortcutReader.Read(shortcutPath);
                string shortcutIcon = Environment.ExpandEnvironmentVariables(info.IconPath);
                if (File.Exists(shortcutIcon)) return shortcutIcon;
            }
        }
        catch { }

        return item.Target;
    }
}
