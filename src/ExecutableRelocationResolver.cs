/*
 * Finds a moved executable by its file name, returning the first existing full path or null. It
 * first reads each App Paths registration for that name. It then scans Uninstall entries that seem
 * to belong to the same application and probes the directories they name. Both passes try the
 * 64-bit view before the 32-bit one, and the current user before the local machine. Registry or
 * file errors on any key are swallowed, so a bad entry only skips that candidate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace AppSphere;

internal static class ExecutableRelocationResolver
{
    public static string? Find(string displayName, string missingTarget)
    {
        string executableName = Path.GetFileName(missingTarget);
        // A target with no file part, such as one ending in a separator, yields an empty name, so
        // nothing can be searched for.
        if (string.IsNullOrWhiteSpace(executableName)) return null;

        foreach (var view in RegistryViews())
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var appPathKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + executableName);
                // The App Paths default value may be quoted or carry arguments. A missing value
                // cleans to "", which File.Exists rejects.
                string candidate = CleanRegisteredPath(appPathKey?.GetValue(null)?.ToString());
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
        }

        foreach (var view in RegistryViews())
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var root = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (root == null) continue;

                foreach (string subKeyName in root.GetSubKeyNames())
                {
                    try
                    {
                        using var entry = root.OpenSubKey(subKeyName);
                        if (entry == null) continue;

                        string entryName = entry.GetValue("DisplayName")?.ToString() ?? "";
                        // A match by display name or by the old folder is enough. Entries with no
                        // DisplayName can still match through the key name.
                        if (!LooksLikeSameApplication(displayName, entryName, missingTarget, subKeyName)) continue;

                        foreach (string installationDirectory in InstallationDirectories(entry))
                        {
                            string candidate = Path.Combine(installationDirectory, executableName);
                            if (File.Exists(candidate)) return candidate;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        return null;
    }

    private static IEnumerable<RegistryView> RegistryViews()
    {
        yield return RegistryView.Registry64;
        yield return RegistryView.Registry32;
    }

    private static bool LooksLikeSameApplication(string itemName, string registeredName, string oldTarget, string keyName)
    {
        // Matching is a case-insensitive substring test in either direction, so "Foo" matches "Foo
        // Editor 2" and the reverse also holds.
        if (!string.IsNullOrWhiteSpace(itemName) && !string.IsNullOrWhiteSpace(registeredName) &&
            (registeredName.Contains(itemName, StringComparison.OrdinalIgnoreCase) ||
             itemName.Contains(registeredName, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // For "C:\Apps\Foo\foo.exe" this gives "Foo", which is then looked for inside the
        // Uninstall key name.
        string oldFolder = Path.GetFileName(Path.GetDirectoryName(oldTarget)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? "");
        return !string.IsNullOrWhiteSpace(oldFolder) && keyName.Contains(oldFolder, StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> InstallationDirectories(RegistryKey entry)
    {
        // InstallLocation is trusted only if the directory exists. Surrounding quotes are stripped
        // after expansion.
        string installLocation = Environment.ExpandEnvironmentVariables(entry.GetValue("InstallLocation")?.ToString() ?? "").Trim('"');
        if (Directory.Exists(installLocation)) yield return installLocation;

        foreach (string valueName in new[] { "DisplayIcon", "UninstallString" })
        {
            string candidate = CleanRegisteredPath(entry.GetValue(valueName)?.ToString());
            string? directory = Path.GetDirectoryName(candidate);
            if (Directory.Exists(directory)) yield return directory!;
            if (!string.IsNullOrWhiteSpace(directory))
            {
                string? parent = Directory.GetParent(directory!)?.FullName;
                if (Directory.Exists(parent)) yield return parent!;
            }
        }
    }

    private static string CleanRegisteredPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        string expanded = Environment.ExpandEnvironmentVariables(value.Trim());

        // For a quoted value, the text between the first pair of quotes is returned. So "\"C:\A
        // b\x.exe\" /S" gives C:\A b\x.exe. Empty or unclosed quotes fall back to trimming them.
        if (expanded.StartsWith("\"", StringComparison.Ordinal))
        {
            int quoteEnd = expanded.IndexOf('"', 1);
            return quoteEnd > 1 ? expanded[1..quoteEnd] : expanded.Trim('"');
        }

        // This drops an icon index such as ",0" in "C:\x\app.exe,0".
        int commaIndex = expanded.IndexOf(',');
        if (commaIndex > 0) expanded = expanded[..commaIndex];

        int exeIndex = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex >= 0) expanded = expanded[..(exeIndex + 4)];
        return expanded.Trim().Trim('"');
    }
}
