// SKELETON — to be replaced by the LauncherItemService helper.
using System.Windows;
namespace AppSphere;
public sealed class LauncherItemService(AppRepository repository)
{
    private readonly AppRepository _repository = repository;
    public LauncherItem? CreateFromFile(string path, Guid pageId = default, int position = 0, Guid? folderId = null, string? name = null) => throw new NotImplementedException();
    public bool AddFile(string path, int pageIndex) => throw new NotImplementedException();
    public bool AddFolder(string path) => throw new NotImplementedException();
    public bool Launch(LauncherItem item, Window? owner) => throw new NotImplementedException();
}
