/*
 * Chooses which monitors the orb appears on and converts its window rectangle to and from position
 * ratios stored per monitor. Ids are matched against the online list ignoring case, and every
 * rectangle returned stays inside the given work area.
 */
using System.Drawing;

namespace AppSphere;

public static class DisplayService
{
    public static bool IsManualSelection(bool enabled, IEnumerable<string> selectedIds)
    {
        return enabled && selectedIds is not null && selectedIds.Any(DisplayPreferences.IsDisplayIdValid);
    }

    public static IReadOnlyList<string> ResolveDisplayIds(
        IEnumerable<string> onlineIds, string? primaryId, bool useSelected,
        IEnumerable<string> selectedIds, string? lastDisplayId)
    {
        List<string> online = onlineIds
            .Where(DisplayPreferences.IsDisplayIdValid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (online.Count == 0) return Array.Empty<string>();
        // The primary is the online id that matches primaryId, or the first online id when none
        // matches.
        string primary = online.FirstOrDefault(x => string.Equals(x, primaryId, StringComparison.OrdinalIgnoreCase)) ?? online[0];
        List<string> selected = (selectedIds ?? Array.Empty<string>())
            .Where(DisplayPreferences.IsDisplayIdValid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Without a manual selection there is exactly one monitor: the last one used if it is
        // still online, otherwise the primary.
        if (!IsManualSelection(useSelected, selected)) {
            string display = online.FirstOrDefault(x =>
                string.Equals(x, lastDisplayId, StringComparison.OrdinalIgnoreCase)) ?? primary;
            return new[] { display };
        }

        // Selected ids keep their order but take the online spelling. For example, online [A, B]
        // with selected [c, b] gives [B], and selected [C] alone falls back to the primary.
        List<string> retained = selected
            .Select(selectedId => online.FirstOrDefault(x => string.Equals(x, selectedId, StringComparison.OrdinalIgnoreCase)))
            .Where(x => x is not null).Cast<string>().ToList();
        return retained.Count > 0 ? retained : new[] { primary };
    }

    public static Rectangle ConstrainBounds(Rectangle desired, Rectangle work)
    {
        // The size shrinks to fit the work area first, with a minimum of 1, so the position clamp
        // below always has room.
        int width = Math.Max(1, Math.Min(desired.Width, Math.Max(1, work.Width)));
        int height = Math.Max(1, Math.Min(desired.Height, Math.Max(1, work.Height)));
        return new Rectangle(
            Math.Max(work.Left, Math.Min(desired.Left, work.Right - width)),
            Math.Max(work.Top, Math.Min(desired.Top, work.Bottom - height)),
            width, height);
    }

    public static Rectangle RestoreBounds(Rectangle work, int width, int height, OrbDisplayPosition position)
    {
        double left = DisplayPreferences.Limit(position.LeftRatio, 0, 1, 1);
        double top = DisplayPreferences.Limit(position.TopRatio, 0, 1, 0.5);
        if (position.DockEdge == DockEdge.Left) left = 0;
        if (position.DockEdge == DockEdge.Right) left = 1;
        // Ratios scale the free space: with work width 1920, window width 100 and ratio 0.5, left
        // is 910. A left or right dock overrides the ratio.
        return ConstrainBounds(new Rectangle(
            work.Left + (int)Math.Round(Math.Max(0, work.Width - width) * left),
            work.Top + (int)Math.Round(Math.Max(0, work.Height - height) * top),
            width, height), work);
    }

    public static OrbDisplayPosition CapturePosition(Rectangle bounds, Rectangle work, DockEdge edge)
    {
        return new OrbDisplayPosition {
            LeftRatio = DisplayPreferences.Limit((double)(bounds.Left - work.Left) / Math.Max(1, work.Width - bounds.Width), 0, 1, 1),
            TopRatio = DisplayPreferences.Limit((double)(bounds.Top - work.Top) / Math.Max(1, work.Height - bounds.Height), 0, 1, .5),
            DockEdge = edge
        };
    }
}
