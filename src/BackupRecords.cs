/*
 * Plain settable records that describe a layout backup: BackupSummary holds item, page, folder and
 * missing-asset counts, an inspection adds theme (default "Light"), creation time and fingerprint,
 * and a restore result adds missing targets and a safety backup path.
 */
using System.Globalization; using System.IO; using System.IO.Compression; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.Json.Serialization;
namespace AppSphere; public class BackupSummary { public int ItemCount { get; set; } public int PageCount { get; set; } public int FolderCount { get; set; } public int MissingAssetCount { get; set; } }
public sealed class BackupInspection : BackupSummary { public string ThemeId { get; set; } = "Light"; public DateTime CreatedUtc { get; set; } public string Fingerprint { get; set; } = ""; }
public sealed class BackupRestoreResult : BackupSummary { public int MissingTargetCount { get; set; } public string SafetyBackupPath { get; set; } = ""; }
