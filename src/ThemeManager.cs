/*
 * Holds the current theme. Apply writes one frozen brush per Theme.* key into
 * Application.Current.Resources (so every DynamicResource and SetResourceReference user updates),
 * stores ReduceMotion and raises Changed. "Dark" selects the dark palette; any other id is Light.
 * The styles, corner radii and UiFont that do not change with the theme live in App.xaml.
 */
using System.Windows;
using System.Windows.Media;

namespace AppSphere;

public static class ThemeManager
{
    // Key, Light colour, Dark colour. The accent sits between the tray icon's pink and violet.
    private static readonly (string Key, string Light, string Dark)[] Palette =
    [
        ("Theme.Text", "#FF1F1F24", "#FFF2F2F5"),
        ("Theme.Muted", "#FF6B6B75", "#FFA3A3AD"),
        ("Theme.Accent", "#FF9B4DCA", "#FFB366E0"),
        ("Theme.AccentHover", "#FF8A3FB8", "#FFC27DE8"),
        ("Theme.OnAccent", "#FFFFFFFF", "#FFFFFFFF"),
        ("Theme.Surface", "#E6FFFFFF", "#E6202024"),
        ("Theme.SurfaceAlt", "#14000000", "#1AFFFFFF"),
        ("Theme.Border", "#1F000000", "#26FFFFFF"),
        ("Theme.Hover", "#2E9B4DCA", "#38B366E0"),
        ("Theme.Window", "#FFF7F7FA", "#FF232327"),
        ("Theme.LauncherText", "#FFFFFFFF", "#FFF2F2F5"),
    ];

    public static bool ReduceMotion { get; private set; }

    public static event EventHandler? Changed;

    public static void Apply(string themeId, bool reduceMotion)
    {
        var dark = themeId == "Dark";
        var resources = Application.Current.Resources;
        foreach (var (key, light, darkColor) in Palette)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? darkColor : light));
            brush.Freeze();
            resources[key] = brush;
        }
        ReduceMotion = reduceMotion;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
}
