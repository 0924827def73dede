/*
 * Usage records hold each item's launch count and last launch time, and the document wraps that
 * list with a schema version starting at 1.
 */
using System;
using System.Collections.Generic;

namespace AppSphere;

public sealed class UsageHistoryEntry
{
    public Guid ItemId { get; set; }
    public long Count { get; set; }
    public DateTimeOffset LastLaunchedUtc { get; set; }
}

/// <summary>
/// 常用项仅保存启动次数与最近时间；文档显式保存 schema 版本。
/// </summary>
public sealed class UsageHistoryDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<UsageHistoryEntry> Entries { get; set; } = new();
}
