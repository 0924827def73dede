/*
 * Saves the shell's icon for a file, folder or shell location (a parsing name such as
 * "::{CLSID}") as a PNG of up to 256 px, named "{item id}.png" in the given icon directory
 * (Data/Icons). The shell item image factory gives an HBITMAP, which WPF encodes. Extract never
 * throws: it returns "" when no icon could be made, also where the shell or WPF is missing.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace AppSphere;

public static class ShellIconExtractor
{
    public static string Extract(string source, Guid itemId, string iconDirectory)
    {
        try { return Save(source, Path.Combine(iconDirectory, itemId + ".png")); }
        catch { return ""; }
    }

    // Kept out of Extract so that a failure to compile the WPF and COM parts is caught there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string Save(string source, string destination)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        SHCreateItemFromParsingName(source, IntPtr.Zero, ref iid, out var factory);
        factory.GetImage(new NativeSize { Width = 256, Height = 256 }, 0x4 /* SIIGBF_ICONONLY */, out var bitmap);
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Imaging.CreateBitmapSourceFromHBitmap(
                bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions())));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var stream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
            encoder.Save(stream);
        }
        finally { NativeMethods.DeleteObject(bitmap); }
        return destination;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize { public int Width; public int Height; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        void GetImage(NativeSize size, int flags, out IntPtr bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);
}
