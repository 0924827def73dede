using System;
using System.Collections.Generic;
using System.Linq;

namespace AppSphere;

public static class DisplayPreferences
{
    public const int MaxSelectedDisplays = 32;
    public const int MaxRememberedDisplays = 128;

    public static bool IsDisplayIdValid(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 1024 &&
        !value.Any(char.IsControl);

    public static bool InRange(double value, double min, double max) =>
        !double.IsNaN(value) && !double.IsInfinity(value) &&
        value >= min && value <= max;

    public static double Limit(double value, double min, double max, double fallback) =>
        double.IsNaN(value) || double.IsInfinity(value)
            ? fallback
            : Math.Max(min, Math.Min(max, value));

    public static void Normalize(AppSettings settings)
    {
        settings.OrbSize = Limit(settings.OrbSize, 48, 128, 72);
        settings.LauncherIconSize = Limit(settings.LauncherIconSize, 48, 128, 88);
        settings.LauncherLabelSize = Limit(settings.LauncherLabelSize, 11, 22, 14);
        settings.LauncherSpacing = Limit(settings.LauncherSpacing, 8, 48, 24);
        settings.LauncherContentWidthPercent = Limit(settings.LauncherContentWidthPercent, 60, 100, 90);
        if (settings.LauncherColumns != 0 &&
            (settings.LauncherColumns < 3 || settings.LauncherColumns > 10))
        {
            settings.LauncherColumns = 0;
        }
        settings.SelectedDisplayIds = (settings.SelectedDisplayIds ?? new List<string>())
            .Where(IsDisplayIdValid)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxSelectedDisplays)
            .ToList();
        if (settings.SelectedDisplayIds.Count == 0) settings.UseSelectedDisplays = false;

        var positions = new Dictionary<string, OrbDisplayPosition>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var pair in settings.DisplayPositions ?? new Dictionary<string, OrbDisplayPosition>())
        {
            if (!IsDisplayIdValid(pair.Key) || pair.Value == null || positions.Count >= MaxRememberedDisplays) continue;
            positions[pair.Key] = new OrbDisplayPosition
            {
                LeftRatio = Limit(pair.Value.LeftRatio, 0, 1, 1),
                TopRatio = Limit(pair.Value.TopRatio, 0, 1, 0.5),
                DockEdge = Enum.IsDefined(typeof(DockEdge), pair.Value.DockEdge)
                    ? pair.Value.DockEdge
                    : DockEdge.Right
            };
        }
        settings.DisplayPositions = positions;
    }
}
