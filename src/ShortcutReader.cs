// SKELETON — to be replaced by the LauncherItemService helper.
namespace AppSphere;
public sealed record ShortcutInfo(string Target, string Arguments, string WorkingDirectory, string IconPath);
public static class ShortcutReader
{
    public static ShortcutInfo Read(string path) => throw new NotImplementedException();
}
