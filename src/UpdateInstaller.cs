/*
 * Installs a verified update archive once the program has ended. Launch checks the archive (no
 * rooted or ".." entries, the program's executable at its root) before writing anything, extracts
 * it into <RootDirectory>/Updates/Staging/Files, writes the helper Staging/install.ps1 and the
 * record Updates/pending-install.json, and starts the helper hidden. The helper waits for this
 * process to end, deletes the record, copies the installation folder to Updates/Recovery, copies
 * the staged files in, restores the folder from Recovery if that fails, and starts the program
 * again, with --post-update after a success. AcknowledgeStartup removes what is left. Nothing
 * under DataDirectory is read, written or removed.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AppSphere;

public static class UpdateInstaller
{
    private static readonly string UpdatesDirectory = Path.Combine(AppRepository.RootDirectory, "Updates");
    private static readonly string StagingDirectory = Path.Combine(UpdatesDirectory, "Staging");
    private static readonly string RecoveryDirectory = Path.Combine(UpdatesDirectory, "Recovery");
    private static readonly string RecordPath = Path.Combine(UpdatesDirectory, "pending-install.json");

    internal static void Launch(string archive, UpdatePackage package)
    {
        var executable = Compatibility.ExecutablePath;
        var installDirectory = Path.GetDirectoryName(executable) ?? "";
        using (var zip = ZipFile.OpenRead(archive))
        {
            if (zip.Entries.Any(e => Path.IsPathRooted(e.FullName) || e.FullName.Split('/', '\\').Contains("..")))
                throw new InvalidDataException("更新包含有绝对路径或“..”路径，已拒绝安装。");
            if (!zip.Entries.Any(e => string.Equals(e.FullName, Path.GetFileName(executable), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("更新包根目录中没有主程序，已拒绝安装。");
        }
        // The helper copies the whole installation folder, so it must not contain the launcher's data.
        if ((AppRepository.RootDirectory + Path.DirectorySeparatorChar).StartsWith(
                installDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("程序安装目录包含启动台数据，无法自动更新，请手动安装新版本。");

        CancelPendingInstall();
        var files = Path.Combine(StagingDirectory, "Files");
        ZipFile.ExtractToDirectory(archive, files);
        var script = Path.Combine(StagingDirectory, "install.ps1");
        // Windows PowerShell reads a script without a BOM in the ANSI code page.
        File.WriteAllText(script, $$"""
            $target = {{Quote(installDirectory)}}
            $staging = {{Quote(StagingDirectory)}}
            $files = {{Quote(files)}}
            $recovery = {{Quote(RecoveryDirectory)}}
            $exe = {{Quote(executable)}}
            try { (Get-Process -Id {{Environment.ProcessId}} -ErrorAction Stop).WaitForExit() } catch { }
            # A cancelled install removed the staging folder.
            if (-not (Test-Path -LiteralPath $files)) { exit }
            Remove-Item -LiteralPath {{Quote(RecordPath)}} -Force -ErrorAction SilentlyContinue
            Remove-Item -LiteralPath $recovery -Recurse -Force -ErrorAction SilentlyContinue
            robocopy $target $recovery /E /R:3 /W:1 | Out-Null
            $saved = $LASTEXITCODE -lt 8
            if ($saved) { robocopy $files $target /E /R:3 /W:1 | Out-Null }
            if ($saved -and $LASTEXITCODE -lt 8) {
                Start-Process -FilePath $exe -ArgumentList '--post-update' -WorkingDirectory $target
                exit
            }
            if ($saved) { robocopy $recovery $target /MIR /R:3 /W:1 | Out-Null }
            if (-not $saved -or $LASTEXITCODE -lt 8) { Remove-Item -LiteralPath $recovery -Recurse -Force -ErrorAction SilentlyContinue }
            Remove-Item -LiteralPath $staging -Recurse -Force -ErrorAction SilentlyContinue
            Start-Process -FilePath $exe -WorkingDirectory $target
            """, new UTF8Encoding(true));
        File.WriteAllText(RecordPath, JsonSerializer.Serialize(new
        {
            Archive = archive,
            package.Rid,
            package.Sha256,
            InstallDirectory = installDirectory,
            ProcessId = Environment.ProcessId,
            CreatedUtc = DateTime.UtcNow
        }));
        using var helper = Process.Start(new ProcessStartInfo("powershell.exe")
        {
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script },
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = UpdatesDirectory
        });
    }

    public static void AcknowledgeStartup(string[] args)
    {
        if (args.Any(arg => string.Equals(arg, "--post-update", StringComparison.OrdinalIgnoreCase)))
        {
            Delete(RecoveryDirectory);
            CancelPendingInstall();
        }
        // A record is left only by an install whose helper never started its work.
        else if (File.Exists(RecordPath))
        {
            CancelPendingInstall();
        }
    }

    public static void CancelPendingInstall()
    {
        Delete(StagingDirectory);
        Delete(RecordPath);
    }

    private static void Delete(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            else
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A PowerShell single-quoted literal; PowerShell also treats the typographic single quotes as
    /// quotes, so each of them is doubled too.
    /// </summary>
    private static string Quote(string value) =>
        "'" + Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
}
