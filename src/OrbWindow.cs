// SKELETON — to be replaced by the OrbWindow helper.
using System.Windows;
namespace AppSphere;
public sealed class OrbWindow : Window
{
    public OrbWindow(AppRepository repository, string? displayId, bool primary) { }
    public string? CurrentDisplayId => throw new NotImplementedException();
    public bool IsLauncherOpen => throw new NotImplementedException();
    public void SetInteractionSuspended(bool suspended, bool transfer) => throw new NotImplementedException();
    public void RevealForActivation() => throw new NotImplementedException();
    public void OpenLauncherCore() => throw new NotImplementedException();
    public void CloseLauncher() => throw new NotImplementedException();
    public void SetQuickMenuOpen(bool open) => throw new NotImplementedException();
    public void ApplyLockState() => throw new NotImplementedException();
    public void ReallyClose() => throw new NotImplementedException();
    public void ShowDropFeedback(string message, bool canUndo, bool busy) => throw new NotImplementedException();
    public void CloseDropFeedback() => throw new NotImplementedException();
}
