using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AppSphere;

public static class DisplayService
{
    public static bool IsManualSelection(bool enabled, IEnumerable<string>? selectedIds) =>
        enabled && selectedIds != null && selectedIds.Any(DisplayPreferences.IsDisplayIdValid);

    public static IReadOnlyList<string> ResolveDisplayIds(
        IEnumerable<string> onlineIds, string? primaryId, bool useSelected,
        IEnumerable<string>? selectedIds, string? lastDisplayId)
    {
        var online = onlineIds.Where(DisplayPreferences.IsDisplayIdValid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (online.Count == 0) return Array.Empty<string>();
        var primary = FirstMatch(online, primaryId) ?? online[0];
        var selected = (selectedIds ?? Array.Empty<string>())
            .Where(DisplayPreferences.IsDisplayIdValid)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (!IsManualSelection(useSelected, selected))
            return new[] { FirstMatch(online, lastDisplayId) ?? primary };
        var ids = selected.Select(id => FirstMatch(online, id)).Where(id => id != null)
            .Cast<string>().ToList();
        return ids.Count > 0 ? ids : new[] { primary };
    }

    public static Rectangle ConstrainBounds(Rectangle desired, Rectangle work)
    {
        var width = Math.Max(1, Math.Min(desired.Width, Math.Max(1, work.Width)));
        var height = Math.Max(1, Math.Min(desired.Height, Math.Max(1, work.Height)));
        var maxLeft = work.Right - width;
        var maxTop = work.Bottom - height;
        return new Rectangle(
            Math.Max(work.Left, Math.Min(desired.Left, maxLeft)),
            Math.Max(work.Top, Math.Min(desired.Top, maxTop)),
            width, height);
    }

    public static Rectangle RestoreBounds(
        Rectangle work, int width, int height, OrbDisplayPosition position)
    {
        var left = DisplayPreferences.Limit(position.LeftRatio, 0, 1, 1);
        var top = DisplayPreferences.Limit(position.TopRatio, 0, 1, 0.5);
        if (position.DockEdge == DockEdge.Left) left = 0;
        if (position.DockEdge == DockEdge.Right) left = 1;
        return ConstrainBounds(new Rectangle(
            work.Left + (int)Math.Round(Math.Max(0, work.Width - width) * left),
            work.Top + (int)Math.Round(Math.Max(0, work.Height - height) * top),
            width, height), work);
    }

    public static OrbDisplayPosition CapturePosition(
        Rectangle bounds, Rectangle work, DockEdge edge) =>
        new()
        {
            LeftRatio = DisplayPreferences.Limit(
                (bounds.Left - work.Left) / (double)Math.Max(1, work.Width - bounds.Width), 0, 1, 1),
            TopRatio = DisplayPreferences.Limit(
                (bounds.Top - work.Top) / (double)Math.Max(1, work.Height - bounds.Height), 0, 1, 0.5),
            DockEdge = edge
        };

    private static string? FirstMatch(List<string> ids, string? id) =>
        ids.FirstOrDefault(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
}
