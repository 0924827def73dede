// SKELETON — to be replaced by the LauncherItemService helper.
namespace AppSphere;
public static class ShellIconExtractor
{
    public static string Extract(string source, Guid itemId, string iconDirectory) => throw new NotImplementedException();
}
