namespace AppSphere;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

public class BackupSummary
{
	public int ItemCount { get; set; }
	public int PageCount { get; set; }
	public int FolderCount { get; set; }
	public int MissingAssetCount { get; set; }
}

public sealed class BackupInspection : BackupSummary
{
	public DateTime CreatedUtc { get; set; }
	public string ThemeId { get; set; } = "Light";
	public string Fingerprint { get; set; } = "";
}

public sealed class BackupRestoreResult : BackupSummary
{
	public int MissingTargetCount { get; set; }
	public string SafetyBackupPath { get; set; } = "";
}
