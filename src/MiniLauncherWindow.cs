// SKELETON — to be replaced by the MiniLauncherWindow helper.
using System.Windows;
namespace AppSphere;
public sealed class MiniLauncherWindow : Window
{
    public MiniLauncherWindow(AppRepository repository) { }
    public event EventHandler? FullLauncherRequested;
    public event EventHandler? ManagementRequested;
    public void ShowNear(OrbWindow orb) => throw new NotImplementedException();
}
