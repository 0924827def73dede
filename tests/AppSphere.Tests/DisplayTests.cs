/*
 * Orb placement: which displays get an orb (DisplayService.ResolveDisplayIds), the stored
 * position round trip, and the per-display layout rules in DisplayPreferences.
 */
using System.Drawing;

namespace AppSphere.Tests;

public class DisplayTests
{
    /// <summary>
    /// Written in upper case; the tests pass other casings and expect the results back in this
    /// spelling.
    /// </summary>
    private static readonly string[] Online = [@"\\.\DISPLAY1", @"\\.\DISPLAY2", @"\\.\DISPLAY3"];

    [Fact]
    public void AutomaticModeUsesTheLastDisplayElseThePrimary()
    {
        // The arguments are the online ids, the primary, the manual-selection flag, the selection
        // and the last display. In automatic mode, "display3" matches DISPLAY3 and the selection
        // is ignored; an offline last display falls back to the primary.
        Assert.Equal([Online[2]], DisplayService.ResolveDisplayIds(Online, Online[1], false, [Online[0]], @"\\.\display3"));
        Assert.Equal([Online[1]], DisplayService.ResolveDisplayIds(Online, Online[1], false, [], @"\\.\DISPLAY9"));
        // A manual selection holding only a blank id, with an unknown primary, falls back to the
        // first online display; blank online ids produce no result at all.
        Assert.Equal([Online[0]], DisplayService.ResolveDisplayIds(Online, "gone", true, [" "], null));
        Assert.Empty(DisplayService.ResolveDisplayIds([" ", ""], Online[0], false, [], Online[0]));
    }

    [Fact]
    public void ManualSelectionKeepsOnlineIdsInTheirOnlineSpelling()
    {
        // The result follows the order of the selection, drops offline ids, and uses the online
        // spelling.
        Assert.Equal([Online[2], Online[0]], DisplayService.ResolveDisplayIds(Online, Online[1], true, [@"\\.\display3", "offline", @"\\.\DISPLAY1"], Online[1]));
        // When every selected id is offline, the primary is used, not the last display.
        Assert.Equal([Online[1]], DisplayService.ResolveDisplayIds(Online, Online[1], true, ["offline"], Online[0]));
    }

    [Fact]
    public void CapturedPositionRestoresTheSameRectangle()
    {
        var work = new Rectangle(1920, 40, 1600, 860);
        var bounds = new Rectangle(2400, 300, 72, 72);
        // Undocked, the captured position restores the exact rectangle.
        Assert.Equal(bounds, DisplayService.RestoreBounds(work, 72, 72, DisplayService.CapturePosition(bounds, work, DockEdge.None)));
        // Docked right, x becomes work.Right - 72 = 3520 - 72 = 3448 and the top stays at 300.
        var docked = DisplayService.RestoreBounds(work, 72, 72, DisplayService.CapturePosition(bounds, work, DockEdge.Right));
        Assert.Equal(new Rectangle(work.Right - 72, 300, 72, 72), docked);
        // A 2000 x 900 rectangle is larger than the 1600 x 860 work area, so it is shrunk to that
        // size and placed at the area's top-left corner.
        Assert.Equal(new Rectangle(work.Left, work.Top, 1600, 860), DisplayService.ConstrainBounds(new Rectangle(0, 0, 2000, 900), work));
    }

    [Fact]
    public void LayoutsAreNormalizedAndResolvedPerDisplay()
    {
        var settings = new AppSettings
        {
            OrbSize = 500, LauncherColumns = 2, UseSelectedDisplays = true, SelectedDisplayIds = [" ", "\u0001"],
            DisplayPositions = new() { [""] = new OrbDisplayPosition(), ["A"] = new OrbDisplayPosition { LeftRatio = 3 } },
            DisplayLayouts = new() { ["B"] = new DisplayLayoutProfile { OrbSize = 10, LauncherColumns = 6 } }
        };
        // Per the asserts that follow: OrbSize 500 drops to 128, columns 2 becomes 0, the
        // selection with no usable id turns manual mode off, the blank position key is dropped,
        // LeftRatio 3 becomes 1, and layout B's orb size 10 rises to 48.
        DisplayPreferences.Normalize(settings);
        Assert.Equal(128, settings.OrbSize);
        Assert.Equal(0, settings.LauncherColumns);
        Assert.False(settings.UseSelectedDisplays);
        Assert.Equal(1, Assert.Single(settings.DisplayPositions).Value.LeftRatio);
        Assert.Equal(48, settings.DisplayLayouts["B"].OrbSize);

        // "b" finds the layout stored under "B". Its columns (6) apply there, while display C,
        // which has no layout, gets the global values.
        var onB = DisplayPreferences.Resolve(settings, "b");
        Assert.Equal((48d, 6), (onB.OrbSize, onB.LauncherColumns));
        var onC = DisplayPreferences.Resolve(settings, "C");
        Assert.Equal((128d, 0), (onC.OrbSize, onC.LauncherColumns));
        // Resolving per-display layouts leaves the global OrbSize unchanged.
        Assert.Equal(128, settings.OrbSize);
        Assert.Equal(48, DisplayPreferences.GetOrbSize(settings, "B"));
        Assert.Equal(128, DisplayPreferences.GetOrbSize(settings, null));
    }
}
