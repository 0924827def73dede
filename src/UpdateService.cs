// SKELETON — to be replaced by the update helper.
namespace AppSphere;
public static class UpdateService
{
    public static Task<UpdateCheckResult> CheckAsync() => throw new NotImplementedException();
    public static Task<string> DownloadAsync(UpdatePackage package, IProgress<int>? progress = null, CancellationToken cancellationToken = default, IProgress<string>? status = null) => throw new NotImplementedException();
    public static void LaunchInstaller(string archive, UpdatePackage package) => throw new NotImplementedException();
}
