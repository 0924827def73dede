// SKELETON — to be replaced by the update helper.
namespace AppSphere;
public static class UpdateInstaller
{
    public static void AcknowledgeStartup(string[] args) => throw new NotImplementedException();
    public static void CancelPendingInstall() => throw new NotImplementedException();
}
