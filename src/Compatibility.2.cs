using System;

namespace AppSphere;

internal static class Compatibility
{
    public static int Clamp(int value, int minimum, int maximum) =>
        value < minimum ? minimum : value > maximum ? maximum : value;

    public static double Clamp(double value, double minimum, double maximum) =>
        value < minimum ? minimum : value > maximum ? maximum : value;

    public static string ExecutablePath =>
        Environment.ProcessPath ??
        System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ??
        "";

    public static void ReplaceFile(string source, string destination)
    {
        if (!System.IO.File.Exists(destination))
        {
            System.IO.File.Move(source, destination);
            return;
        }

        var backup = destination + ".write-backup";
        try
        {
            System.IO.File.Replace(source, destination, backup, true);
        }
        finally
        {
            try
            {
                if (System.IO.File.Exists(backup)) System.IO.File.Delete(backup);
            }
            catch { }
        }
    }
}
