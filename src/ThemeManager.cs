// SKELETON — to be replaced by the ThemeManager helper.
using System.Windows.Media;
namespace AppSphere;
public static class ThemeManager
{
    public static bool ReduceMotion { get; private set; }
    public static event EventHandler? Changed;
    public static void Apply(string themeId, bool reduceMotion) { ReduceMotion = reduceMotion; Changed?.Invoke(null, EventArgs.Empty); }
    public static Brush Brush(string key) => throw new NotImplementedException();
}
