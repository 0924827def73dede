/*
 * Keeps per-monitor layout and position settings inside fixed ranges and merges them with the
 * global ones. Monitor ids are checked by one rule and matched ignoring case. Normalize cleans a
 * whole loaded settings object in place, while Sanitize and Limit clamp single values. Resolve
 * builds the effective settings for one monitor by applying the sanitized global layout first and
 * that monitor's profile second.
 */
namespace AppSphere;

public static class DisplayPreferences
{
    public const int MaxSelectedDisplays = 32;
    public const int MaxRememberedDisplays = 128;

    /// <summary>
    /// An id is accepted only if it is not blank, is at most 1024 characters long and has no
    /// control characters.
    /// </summary>
    public static bool IsDisplayIdValid(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= 1024
            && !value.Any(char.IsControl);
    }

    public static bool InRange(double value, double min, double max)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max;
    }

    /// <summary>
    /// NaN or infinity returns the fallback; any other value is clamped. For example, Limit(200,
    /// 48, 128, 72) is 128 and Limit(NaN, 48, 128, 72) is 72.
    /// </summary>
    public static double Limit(double value, double min, double max, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
        return Math.Max(min, Math.Min(max, value));
    }

    public static AppSettings Resolve(AppSettings settings, string? displayId)
    {
        AppSettings effective = settings.ShallowCopy();
        // Because the captured global layout is applied first, the result holds in-range values
        // even when no profile matches the monitor.
        ApplyProfile(effective, Capture(settings));
        DisplayLayoutProfile? profile = FindProfile(settings, displayId);
        // A matching profile replaces all six layout fields, not only the ones that differ.
        if (profile is not null) ApplyProfile(effective, Sanitize(profile));
        return effective;
    }

    public static double GetOrbSize(AppSettings settings, string? displayId)
    {
        // Uses the monitor's profile value when there is one, else the global value, and clamps
        // either one to 48–128, with 72 for NaN.
        double value = FindProfile(settings, displayId)?.OrbSize ?? settings.OrbSize;
        return Limit(value, 48, 128, 72);
    }

    private static DisplayLayoutProfile? FindProfile(AppSettings settings, string? displayId)
    {
        // An invalid id or a missing dictionary gives null instead of throwing.
        if (!IsDisplayIdValid(displayId) || settings.DisplayLayouts is null) return null;
        if (settings.DisplayLayouts.TryGetValue(displayId!, out DisplayLayoutProfile? exact)) return exact;
        // The case-insensitive scan covers a dictionary built with a case-sensitive comparer. When
        // nothing matches, the default pair has a null Value, so null is returned.
        return settings.DisplayLayouts
            .FirstOrDefault(entry => string.Equals(entry.Key, displayId, StringComparison.OrdinalIgnoreCase))
            .Value;
    }

    public static DisplayLayoutProfile Capture(AppSettings settings)
    {
        return Sanitize(new DisplayLayoutProfile
        {
            OrbSize = settings.OrbSize,
            LauncherIconSize = settings.LauncherIconSize, LauncherLabelSize = settings.LauncherLabelSize,
            LauncherSpacing = settings.LauncherSpacing, LauncherColumns = settings.LauncherColumns,
            LauncherContentWidthPercent = settings.LauncherContentWidthPercent
        });
    }

    public static DisplayLayoutProfile Sanitize(DisplayLayoutProfile value)
    {
        return new DisplayLayoutProfile {
            OrbSize = Limit(value.OrbSize, 48, 128, 72),
            LauncherIconSize = Limit(value.LauncherIconSize, 48, 128, 88),
            LauncherLabelSize = Limit(value.LauncherLabelSize, 11, 22, 14),
            LauncherSpacing = Limit(value.LauncherSpacing, 8, 48, 24),
            LauncherContentWidthPercent = Limit(value.LauncherContentWidthPercent, 60, 100, 90),
            LauncherColumns = value.LauncherColumns == 0 || (value.LauncherColumns >= 3 && value.LauncherColumns <= 10) ? value.LauncherColumns : 0
        };
    }

    public static bool IsProfileValid(DisplayLayoutProfile? profile)
    {
        return profile is not null && InRange(profile.OrbSize, 48, 128)
            && InRange(profile.LauncherIconSize, 48, 128) && InRange(profile.LauncherLabelSize, 11, 22)
            && InRange(profile.LauncherSpacing, 8, 48) && InRange(profile.LauncherContentWidthPercent, 60, 100)
            && (profile.LauncherColumns == 0 || (profile.LauncherColumns >= 3 && profile.LauncherColumns <= 10));
    }

    /// <summary>
    /// Copies the values without checks; both calls in Resolve pass sanitized profiles.
    /// </summary>
    public static void ApplyProfile(AppSettings settings, DisplayLayoutProfile profile)
    {
        settings.OrbSize = profile.OrbSize;
        settings.LauncherIconSize = profile.LauncherIconSize; settings.LauncherLabelSize = profile.LauncherLabelSize;
        settings.LauncherSpacing = profile.LauncherSpacing; settings.LauncherColumns = profile.LauncherColumns;
        settings.LauncherContentWidthPercent = profile.LauncherContentWidthPercent;
    }

    public static void Normalize(AppSettings settings)
    {
        settings.OrbSize = Limit(settings.OrbSize, 48, 128, 72);
        settings.LauncherIconSize = Limit(settings.LauncherIconSize, 48, 128, 88);
        settings.LauncherLabelSize = Limit(settings.LauncherLabelSize, 11, 22, 14);
        settings.LauncherSpacing = Limit(settings.LauncherSpacing, 8, 48, 24);
        settings.LauncherContentWidthPercent = Limit(settings.LauncherContentWidthPercent, 60, 100, 90);
        if (settings.LauncherColumns != 0 && (settings.LauncherColumns < 3 || settings.LauncherColumns > 10)) {
            settings.LauncherColumns = 0;
        }
        // Duplicate ids are removed ignoring case, and the first spelling is kept; at most 32 ids
        // remain.
        settings.SelectedDisplayIds = (settings.SelectedDisplayIds ?? [])
            .Where(IsDisplayIdValid).Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxSelectedDisplays).ToList();
        // Manual monitor selection is turned off when no usable id remains.
        if (settings.SelectedDisplayIds.Count == 0) settings.UseSelectedDisplays = false;
        Dictionary<string, OrbDisplayPosition> validPositions = new(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in settings.DisplayPositions ?? []) {
            // The count is checked before the write, so at most 128 entries survive. A later key
            // that differs only in case overwrites the earlier one.
            if (IsDisplayIdValid(entry.Key) && entry.Value is not null && validPositions.Count < MaxRememberedDisplays) {
                validPositions[entry.Key] = new OrbDisplayPosition {
                    LeftRatio = Limit(entry.Value.LeftRatio, 0, 1, 1),
                    TopRatio = Limit(entry.Value.TopRatio, 0, 1, 0.5),
                    DockEdge = Enum.IsDefined(typeof(DockEdge), entry.Value.DockEdge) ? entry.Value.DockEdge : DockEdge.None
                };
            }
        }
        settings.DisplayPositions = validPositions;
        Dictionary<string, DisplayLayoutProfile> validLayouts = new(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in settings.DisplayLayouts ?? []) {
            if (IsDisplayIdValid(entry.Key) && entry.Value is not null && validLayouts.Count < MaxRememberedDisplays) {
                validLayouts[entry.Key] = Sanitize(entry.Value);
            }
        }
        settings.DisplayLayouts = validLayouts;
    }
}
