/*
 * Small shared helpers for version text, clamping numbers, finding the running executable and
 * replacing a file in one step.
 */
using System.IO;

namespace AppSphere;

internal static class Compatibility
{
    public static string FormatVersion(Version? version)
    {
        return version is null ? "未知" : version.ToString(version.Build > 0 ? 3 : 2);
    }

    public static int Clamp(int value, int minimum, int maximum)
    {
        return value < minimum ? minimum : (value > maximum ? maximum : value);
    }

    public static double Clamp(double value, double minimum, double maximum)
    {
        return value < minimum ? minimum : (value > maximum ? maximum : value);
    }

    public static string ExecutablePath =>
        Environment.ProcessPath
        ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
        ?? "";

    public static void ReplaceFile(string source, string destination)
    {
        if (!File.Exists(destination)) {
            File.Move(source, destination);
            return;
        }
        // File.Replace needs a backup name, so one is used and then deleted even if the replace
        // throws; a failed delete is ignored.
        string backup = destination + ".write-backup";
        try {
            File.Replace(source, destination, backup, ignoreMetadataErrors: true);
        }
        finally {
            try { if (File.Exists(backup)) File.Delete(backup); }
            catch { }
        }
    }
}
