/*
 * Collects the Win32 calls the WPF windows need: physical-pixel window bounds and placement,
 * per-monitor DPI, topmost promotion, blur behind, hotkey registration and cross-process messages.
 * Two custom messages are registered by name when the class is first used. Every process
 * registering the same name receives the same ID, so broadcasts from one instance can be
 * recognised by another through ShowRequestMessage or OpenLauncherRequestMessage. Helpers that
 * need a handle read it through WindowInteropHelper and do nothing or fall back while the window
 * has none.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace AppSphere;

internal static class NativeMethods
{
    public const int WmHotkey = 0x0312;
    public const int WmDisplayChange = 0x007E;
    public const int WmDpiChanged = 0x02E0;
    /// <summary>
    /// Identifier passed to RegisterHotKey and UnregisterHotKey; both calls must use the same value
    /// for the registration to be removed.
    /// </summary>
    public const int HotkeyId = 0x4150;
    private const int HwndBroadcast = 0xffff;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    private static readonly uint ShowMessage = RegisterWindowMessage("AppSphere.ShowRequest.v1");
    private static readonly uint OpenLauncherMessage = RegisterWindowMessage("AppSphere.OpenLauncher.v1");
    private static readonly IntPtr HwndTopmost = new(-1);
    public static uint ShowRequestMessage => ShowMessage;
    public static uint OpenLauncherRequestMessage => OpenLauncherMessage;

    [StructLayout(LayoutKind.Sequential)]
    private struct DWM_BLURBEHIND { public uint Flags; [MarshalAs(UnmanagedType.Bool)] public bool Enable; public IntPtr RegionBlur; [MarshalAs(UnmanagedType.Bool)] public bool TransitionOnMaximized; }
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint { public int X; public int Y; }

    /// <summary>
    /// Prefers GetWindowRect, which gives physical pixels. Without a handle, or if that call fails,
    /// it scales WPF's Left, Top, Width and Height by the window's DPI, replacing NaN or infinity
    /// with 0 for position and 1 for size. For example, Left 100 at 1.5 scale gives 150, and a NaN
    /// Width gives 1 × 1.5, which rounds to 2.
    /// </summary>
    public static System.Drawing.Rectangle WindowBounds(Window window)
    {
        static double Finite(double value, double fallback) => double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var rect))
            return System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        var scale = System.Windows.Media.VisualTreeHelper.GetDpi(window);
        return new(
            (int)Math.Round(Finite(window.Left, 0) * scale.DpiScaleX),
            (int)Math.Round(Finite(window.Top, 0) * scale.DpiScaleY),
            Math.Max(1, (int)Math.Round(Finite(window.Width, 1) * scale.DpiScaleX)),
            Math.Max(1, (int)Math.Round(Finite(window.Height, 1) * scale.DpiScaleY)));
    }

    /// <summary>
    /// Queries the DPI of the monitor under the screen's centre and divides it by 96, so 144 gives
    /// 1.5. If the lookup fails, returns non-zero, or the DLL or export is missing, it falls back
    /// to the reference window's DPI.
    /// </summary>
    public static DpiScale MonitorScale(Screen screen, Window reference)
    {
        try
        {
            var bounds = screen.Bounds;
            var monitor = MonitorFromPoint(new NativePoint { X = bounds.Left + bounds.Width / 2, Y = bounds.Top + bounds.Height / 2 }, 2);
            if (monitor != IntPtr.Zero && GetDpiForMonitor(monitor, 0, out var x, out var y) == 0 && x > 0 && y > 0)
                return new(x / 96d, y / 96d);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return System.Windows.Media.VisualTreeHelper.GetDpi(reference);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);
    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

    /// <summary>
    /// Bounds are physical pixels, and width and height are clamped to at least 1; the window is
    /// not activated, and nothing happens before a handle exists.
    /// </summary>
    public static void PlaceWindow(Window window, System.Drawing.Rectangle bounds)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        SetWindowPos(hwnd, IntPtr.Zero, bounds.Left, bounds.Top, Math.Max(1, bounds.Width), Math.Max(1, bounds.Height), SwpNoActivate | 0x0004);
    }

    /// <summary>
    /// Before a handle exists only WPF's IsEnabled counts; afterwards the native window must also
    /// be enabled.
    /// </summary>
    public static bool CanInteract(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        return window.IsEnabled && (hwnd == IntPtr.Zero || IsWindowEnabled(hwnd));
    }

    public static void BroadcastShowRequest() => PostMessage(HwndBroadcast, ShowMessage, IntPtr.Zero, IntPtr.Zero);
    public static void BroadcastOpenLauncherRequest() => PostMessage(HwndBroadcast, OpenLauncherMessage, IntPtr.Zero, IntPtr.Zero);
[DllImport("dwmapi.dll")] private static extern int DwmEnableBlurBehindWindow(IntPtr hwnd, ref DWM_BLURBEHIND blurBehind);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessage(string message);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr objectHandle);
    [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr iconHandle);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr hwnd);

    /// <summary>
    /// Bringing the owner to the foreground before a popup menu opens ties the menu's input to that
    /// window.
    /// </summary>
    public static void PreparePopupMenu(Window owner)
    {
        var hwnd = new WindowInteropHelper(owner).Handle;
        if (hwnd != IntPtr.Zero) SetForegroundWindow(hwnd);
    }

    /// <summary>
    /// Posts an empty message (code zero) to the owner after the menu, so its message loop
    /// processes one more message; call this after PreparePopupMenu and the menu.
    /// </summary>
    public static void CompletePopupMenu(Window owner)
    {
        var hwnd = new WindowInteropHelper(owner).Handle;
        if (hwnd != IntPtr.Zero) PostMessage(hwnd, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Moves the window into the topmost band without moving, resizing or activating it, and
    /// returns false when there is no handle or SetWindowPos fails.
    /// </summary>
    public static bool PromoteTopmost(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        return hwnd != IntPtr.Zero && SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);
    }

    public static void EnableBlur(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        // The HRESULT from DwmEnableBlurBehindWindow is not checked.
        var blur = new DWM_BLURBEHIND { Flags = 0x00000001, Enable = true, RegionBlur = IntPtr.Zero, TransitionOnMaximized = false };
        DwmEnableBlurBehindWindow(hwnd, ref blur);
    }
}
