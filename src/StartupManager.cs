/*
 * Turns start at sign-in on or off through a per-user Run value holding the quoted executable
 * path.
 */
using Microsoft.Win32;

namespace AppSphere;

internal static class StartupManager
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "AppSphere";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // Any string value counts as enabled, even one naming another path.
        return key?.GetValue(ValueName) is string;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
        if (enabled)
        {
            key.SetValue(ValueName, $"\"{Compatibility.ExecutablePath}\"");
        }
        else
        {
            // Passing false avoids an exception when the value is already absent.
            key.DeleteValue(ValueName, false);
        }
    }
}
