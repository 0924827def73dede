/*
 * Draws a 32×32 icon in memory, an anti-aliased circle filled with a diagonal two-colour gradient
 * plus a translucent white highlight, and returns it as an Icon.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace AppSphere;

internal static class AppIconFactory
{
    public static Icon CreateIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var gradient = new LinearGradientBrush(new Rectangle(2,2,28,28), Color.FromArgb(255,95,184), Color.FromArgb(91,82,220), 45);
        graphics.FillEllipse(gradient, 2,2,28,28);
        using var light = new SolidBrush(Color.FromArgb(180,255,255,255));
        graphics.FillEllipse(light, 8,6,10,6);
        // The Icon is cloned first, and the native handle from GetHicon then goes to DestroyIcon
        // in finally.
        var handle = bitmap.GetHicon();
        try
        {
            using var native = Icon.FromHandle(handle);
            return (Icon)native.Clone();
        }
        finally { NativeMethods.DestroyIcon(handle); }
    }
}
