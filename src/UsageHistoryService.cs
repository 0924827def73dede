/*
 * Keeps per-item launch counts and latest launch times in memory, loads them once from a JSON file
 * under the repository's storage root, and rewrites the whole file after each recorded launch or
 * clear. One service exists per repository object, and every change to the entry map happens under
 * a single lock. Recording and ranking both honour the repository's usage-tracking setting. A file
 * with an unknown schema version stops recording until the history is cleared. Listeners are
 * notified only after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
namespace AppSphere
{
    /// <summary>
    /// Local-only aggregate launch counts and latest timestamps. It contains item ids, counts, and timestamps, but no paths, names, icons, or raw events.
    /// </summary>
    public sealed class UsageHistoryService
    {
        public const int RecordLimit = 512;
        /// <summary>
        /// Counts stop growing at this value, so an entry at 1000000000 stays at 1000000000 on its
        /// next launch.
        /// </summary>
        public const long MaximumCount = 1000000000L;
        private const long MaximumFileBytes = 262144L;
        /// <summary>
        /// Weak keys tie each service to the lifetime of its repository, so For returns the same
        /// instance for one repository object without keeping that object alive.
        /// </summary>
        private static readonly ConditionalWeakTable<AppRepository, UsageHistoryService> Instances = new ConditionalWeakTable<AppRepository, UsageHistoryService>();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true };
        private readonly AppRepository _repository;
        private readonly object _gate = new object();
        private Dictionary<Guid, UsageHistoryEntry> _entries = new Dictionary<Guid, UsageHistoryEntry>();
        /// <summary>
        /// Set when the stored schema version is not 1. It blocks recording so that file is not
        /// overwritten, and only Clear resets it.
        /// </summary>
        private bool _futureSchema;
        public string StorageFile { get; }
        public event EventHandler Changed;
        public static UsageHistoryService For(AppRepository repository)
        {
            return Instances.GetValue(repository, value => new UsageHistoryService(value));
        }
        private UsageHistoryService(AppRepository repository)
        {
            _repository = repository;
            StorageFile = Path.Combine(repository.StorageRootDirectory, "UsageHistory.json");
            Load();
        }
        public static void TryRecordSuccessfulLaunch(AppRepository repository, Guid itemId)
        {
            // Every failure is swallowed, so a launch never fails because its history could not be
            // recorded.
            try { For(repository).RecordSuccessfulLaunch(itemId); } catch { }
        }
        public bool RecordSuccessfulLaunch(Guid itemId)
        {
            // A launch counts only when tracking is on and the id is non-empty and names an item
            // now in the repository. The old entry object is replaced rather than mutated, then
            // the map is trimmed and saved while still locked.
            try
            { if (!_repository.Data.Settings.TrackAppUsage || itemId == Guid.Empty || !_repository.Data.Items.Any(item => item.Id == itemId)) return false; lock (_gate) { if (_futureSchema) return false; var now = DateTimeOffset.UtcNow; long count = _entries.TryGetValue(itemId, out var existing) ? existing.Count : 0; _entries[itemId] = new UsageHistoryEntry { ItemId = itemId, Count = Math.Min(MaximumCount, count + 1), LastLaunchedUtc = now }; Trim(); Save(); } RaiseChanged(); return true; }
            catch { return false; }
        }
        public IReadOnlyList<UsageHistoryEntry> Snapshot()
        { lock (_gate) return _entries.Values.Select(Clone).OrderByDescending(entry => entry.LastLaunchedUtc).ThenBy(entry => entry.ItemId).ToArray(); }
        public IReadOnlyList<LauncherItem> Frequent(IEnumerable<LauncherItem> items, int limit = RecordLimit) => Ranked(items, false, limit);
        public IReadOnlyList<LauncherItem> Recent(IEnumerable<LauncherItem> items, int limit = RecordLimit) => Ranked(items, true, limit);
        /// <summary>
        /// Only items that have history are kept, and for a repeated id only the first occurrence
        /// is used. Recent sorts by last launch, then count. Frequent sorts by count, then last
        /// launch. Id breaks any remaining tie. The limit is clamped to 0..512, so -3 yields
        /// nothing and 1000 yields at most 512.
        /// </summary>
        private IReadOnlyList<LauncherItem> Ranked(IEnumerable<LauncherItem> items, bool recent, int limit)
        {
            if (!_repository.Data.Settings.TrackAppUsage) return Array.Empty<LauncherItem>();
            var usage = Snapshot().ToDictionary(entry => entry.ItemId);
            var launchable = items.Where(item => usage.ContainsKey(item.Id)).GroupBy(item => item.Id).Select(group => group.First());
            return (recent ? launchable.OrderByDescending(item => usage[item.Id].LastLaunchedUtc).ThenByDescending(item => usage[item.Id].Count) : launchable.OrderByDescending(item => usage[item.Id].Count).ThenByDescending(item => usage[item.Id].LastLaunchedUtc)).ThenBy(item => item.Id).Take(Math.Max(0, Math.Min(RecordLimit, limit))).ToArray();
        }
        public bool Clear()
        {
            // If the save throws, the previous map and schema flag are put back, leaving memory as
            // it was before the call.
            lock (_gate)
            { var previous = _entries; var previousFutureSchema = _futureSchema; try { _entries = new Dictionary<Guid, UsageHistoryEntry>(); _futureSchema = false; Save(); } catch { _entries = previous; _futureSchema = previousFutureSchema; return false; } }
            RaiseChanged(); return true;
        }
        private void Load()
        {
            // Any read or parse failure discards every entry loaded so far and leaves history
            // empty.
            try
            {
                // A missing file, or one larger than the byte cap, leaves history empty.
                if (!File.Exists(StorageFile) || new FileInfo(StorageFile).Length > MaximumFileBytes) return;
                var document = JsonSerializer.Deserialize<UsageHistoryDocument>(File.ReadAllText(StorageFile), JsonOptions); if (document == null) return;
                if (document.SchemaVersion != 1) { _futureSchema = true; return; }
                // Records stamped more than five minutes after the current time are dropped.
                DateTimeOffset maximumPlausibleUtc = DateTimeOffset.UtcNow.AddMinutes(5);
                // Repeated ids merge into one entry with the larger count and the later timestamp.
                // Counts above the cap are lowered to it, and timestamps are converted to UTC.
                foreach (var entry in document.Entries ?? new List<UsageHistoryEntry>())
                    // Reject malformed records instead of using defaults or clamping future timestamps into misleading recency.
                    if (entry != null && entry.ItemId != Guid.Empty && entry.Count > 0 && entry.LastLaunchedUtc != default && entry.LastLaunchedUtc <= maximumPlausibleUtc)
                    { var normalized = new UsageHistoryEntry { ItemId = entry.ItemId, Count = Math.Min(MaximumCount, entry.Count), LastLaunchedUtc = entry.LastLaunchedUtc.ToUniversalTime() }; if (!_entries.TryGetValue(entry.ItemId, out var existing)) _entries[entry.ItemId] = normalized; else { existing.Count = Math.Max(existing.Count, normalized.Count); if (normalized.LastLaunchedUtc > existing.LastLaunchedUtc) existing.LastLaunchedUtc = normalized.LastLaunchedUtc; } }
                Trim();
            }
            catch { _entries = new Dictionary<Guid, UsageHistoryEntry>(); }
        }
        /// <summary>
        /// With 513 entries, the one with the oldest last launch is dropped, ties broken by id,
        /// leaving 512.
        /// </summary>
        private void Trim() { if (_entries.Count <= RecordLimit) return; _entries = _entries.Values.OrderByDescending(entry => entry.LastLaunchedUtc).ThenBy(entry => entry.ItemId).Take(RecordLimit).ToDictionary(entry => entry.ItemId); }
        private void Save()
        {
            // The JSON, in id order, goes to a uniquely named temporary file that CreateNew will
            // not reuse. It is flushed through to disk and handed to Compatibility.ReplaceFile.
            // The finally deletes the temporary file if it remains. Write errors propagate to the
            // caller.
            Directory.CreateDirectory(Path.GetDirectoryName(StorageFile));
            string temporary = StorageFile + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                string json = JsonSerializer.Serialize(new UsageHistoryDocument { Entries = _entries.Values.OrderBy(entry => entry.ItemId).Select(Clone).ToList() }, JsonOptions);
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(json); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                Compatibility.ReplaceFile(temporary, StorageFile);
            }
            finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
        }
        /// <summary>
        /// Each subscriber runs in its own try block, so one throwing handler neither stops the
        /// others nor reaches the caller.
        /// </summary>
        private void RaiseChanged() { var subscribers = Changed; if (subscribers == null) return; foreach (EventHandler subscriber in subscribers.GetInvocationList()) { try { subscriber(this, EventArgs.Empty); } catch { } } }
        private static UsageHistoryEntry Clone(UsageHistoryEntry entry) => new UsageHistoryEntry { ItemId = entry.ItemId, Count = entry.Count, LastLaunchedUtc = entry.LastLaunchedUtc };
    }
}
