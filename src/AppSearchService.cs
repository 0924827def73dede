/*
 * Ranks launcher items against typed text by giving each a score where lower is better, and keeps
 * a per-item search index so repeated searches do not rebuild it. Search and GetMatchScore
 * normalize the query, fetch or build each item's SearchIndex through GetIndex under a lock, and
 * hand it to Score, which keeps the best ScoreTerm result over the name and aliases. BuildTerm
 * turns text into a SearchTerm holding the normalized text plus, when characters at or above
 * U+3000 appear, per-character pinyin readings taken from the Phrases table and a lazily loaded
 * embedded table. MatchesTokens walks those readings against the query with thread-static scratch
 * arrays, and the last normalized query is also cached per thread.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace AppSphere;

public static class AppSearchService
{
    /// <summary>
    /// Sentinel for no match; being int.MaxValue, it loses every Math.Min against a real score and
    /// never sorts ahead of one.
    /// </summary>
    private const int NoMatch = int.MaxValue;
    /// <summary>
    /// Guards both Cache and _accessClock; every read or write of either happens inside lock on
    /// this object.
    /// </summary>
    private static readonly object CacheLock = new();
    private static readonly Dictionary<Guid, SearchIndex> Cache = new();
    /// <summary>
    /// Loaded on first use; Lazy&lt;T&gt; in its default mode runs LoadPinyin once even when
    /// several threads ask at the same time.
    /// </summary>
    private static readonly Lazy<PinyinTable> Pinyin = new(LoadPinyin);
    /// <summary>
    /// Increments on every cache hit or build and is stamped into LastAccess, so a smaller value
    /// means less recently used for eviction.
    /// </summary>
    private static long _accessClock;
    /// <summary>
    /// These three are per thread, so concurrent searches on different threads never share scratch
    /// arrays or the last-query cache.
    /// </summary>
    [ThreadStatic] private static MatchWorkspace? _matchWorkspace;
    [ThreadStatic] private static string? _lastQuery;
    [ThreadStatic] private static string? _lastNormalizedQuery;

    // Context before constituent readings. This intentionally covers common
    // multi-reading Chinese names without depending on per-machine system lexicons.
    private static readonly KeyValuePair<string, string[]>[] Phrases =
        new Dictionary<string, string[]>
        {
            ["音乐"] = ["yin", "yue"],
            ["乐器"] = ["yue", "qi"],
            ["乐谱"] = ["yue", "pu"],
            ["快乐"] = ["kuai", "le"],
            ["重庆"] = ["chong", "qing"],
            ["重复"] = ["chong", "fu"],
            ["重新"] = ["chong", "xin"],
            ["重命名"] = ["chong", "ming", "ming"],
            ["重要"] = ["zhong", "yao"],
            ["重量"] = ["zhong", "liang"],
            ["银行"] = ["yin", "hang"],
            ["行业"] = ["hang", "ye"],
            ["行情"] = ["hang", "qing"],
            ["行长"] = ["hang", "zhang"],
            ["运行"] = ["yun", "xing"],
            ["旅行"] = ["lv", "xing"],
            ["执行"] = ["zhi", "xing"],
            ["发行"] = ["fa", "xing"],
            ["长城"] = ["chang", "cheng"], ["长江"] = ["chang", "jiang"],
            ["长沙"] = ["chang", "sha"], ["长安"] = ["chang", "an"],
            ["成长"] = ["cheng", "zhang"], ["长大"] = ["zhang", "da"],
            ["调试"] = ["tiao", "shi"], ["调整"] = ["tiao", "zheng"],
            ["调用"] = ["diao", "yong"], ["调度"] = ["diao", "du"],
            ["下载"] = ["xia", "zai"], ["上传"] = ["shang", "chuan"],
            ["文件夹"] = ["wen", "jian", "jia"], ["应用"] = ["ying", "yong"],
        }.OrderByDescending(x => x.Key.Length).ToArray();

    /// <summary>
    /// Reading Count forces the table to load; it is zero when no embedded resource was found, and
    /// then only the Phrases table yields pinyin.
    /// </summary>
    public static bool IsPinyinDataAvailable => Pinyin.Value.Count > 0;
    /// <summary>
    /// Forces the embedded table to load now, so the first keystroke does not pay for decompressing
    /// and parsing it.
    /// </summary>
    public static void WarmUp() => _ = Pinyin.Value;

    /// <summary>
    /// Returns matching items ordered by score, with input order kept among equal scores; an empty
    /// or whitespace-only query returns every item unchanged.
    /// </summary>
    public static IReadOnlyList<LauncherItem> Search(IEnumerable<LauncherItem> items, string? query)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        var normalizedQuery = NormalizeQuery(query);
        // After normalization, a query made only of punctuation or spaces, such as "--", is also
        // empty and returns all items.
        if (normalizedQuery.Length == 0) return items.ToList();
        var matches = new List<SearchMatch>();
        // Position records input order, because List.Sort is not stable and would otherwise
        // shuffle items with equal scores.
        int position = 0;
        foreach (var item in items)
        {
            var index = GetIndex(item.Id, item.Name, item.SearchAliases); int score = Score(index, normalizedQuery);
            if (score != NoMatch) matches.Add(new SearchMatch(item, score, position));
            position++;
        }
        matches.Sort((left, right) => left.Score == right.Score ? left.Position.CompareTo(right.Position) : left.Score.CompareTo(right.Score));
        return matches.Select(match => match.Item).ToList();
    }

    /// <summary>
    /// Returns 0 for an empty query, -1 when nothing matches, and otherwise the same score Search
    /// sorts by, where lower means a better match.
    /// </summary>
    public static int GetMatchScore(Guid id, string? name, IEnumerable<string>? aliases, string? query)
    {
        var normalizedQuery = NormalizeQuery(query);
        if (normalizedQuery.Length == 0) return 0;
        var score = Score(GetIndex(id, name, aliases), normalizedQuery);
        return score == NoMatch ? -1 : score;
    }

    public static void ClearCache()
    {
        // Only the calling thread's thread-static fields are reset; other threads keep their
        // workspace and last query.
        lock (CacheLock) { Cache.Clear(); _accessClock = 0; }
        _matchWorkspace = null; _lastQuery = null; _lastNormalizedQuery = null;
    }

    /// <summary>
    /// Caches by item id and rebuilds the entry whenever the name or the non-blank aliases differ
    /// from the ones the entry was built from, so a renamed item never keeps stale readings.
    /// </summary>
    private static SearchIndex GetIndex(Guid id, string? name, IEnumerable<string>? aliases)
    {
        name ??= "";
        lock (CacheLock)
        {
            if (Cache.TryGetValue(id, out var cached) && cached.SourceName == name && SameAliases(cached.SourceAliases, aliases))
            { cached.LastAccess = ++_accessClock; return cached; }
            // Blank aliases are dropped here and skipped in SameAliases as well, so both sides
            // compare the same filtered, order-sensitive list.
            var normalizedAliases = aliases?.Where(x => !String.IsNullOrWhiteSpace(x)).ToArray() ?? Array.Empty<string>();
            var built = new SearchIndex(name, normalizedAliases, BuildTerm(name),
                normalizedAliases.Select(BuildTerm).ToArray(), ++_accessClock);
            Cache[id] = built;
            // Evicts the 256 least recently accessed entries once the cache exceeds 1024, so it
            // drops to 769 instead of trimming on every later insert.
            if (Cache.Count > 1024)
            {
                foreach (var stale in Cache.OrderBy(x => x.Value.LastAccess).Take(256).Select(x => x.Key).ToArray())
                    Cache.Remove(stale);
            }
            return built;
        }
    }

    /// <summary>
    /// Order-sensitive comparison that skips blank aliases on the current side; ["a", " ", "b"]
    /// equals a stored ["a", "b"], while ["b", "a"] does not.
    /// </summary>
    private static bool SameAliases(string[] previous, IEnumerable<string>? current)
    {
        int index = 0;
        // The indexed path avoids allocating an enumerator for the common list and array cases;
        // both paths apply the same rules.
        if (current is IList<string> typedCurrent)
        {
            for (int i = 0; i < typedCurrent.Count; i++)
            {
                var value = typedCurrent[i];
                if (String.IsNullOrWhiteSpace(value)) continue;
                if (index >= previous.Length || previous[index] != value) return false;
                index++;
            }
        }
        else if (current != null)
        {
            foreach (var value in current)
            {
                if (String.IsNullOrWhiteSpace(value)) continue;
                if (index >= previous.Length || previous[index] != value) return false;
                index++;
            }
        }
        // Fails when the current list ran out before the stored one, for example a stored ["a",
        // "b"] against a current ["a"].
        return index == previous.Length;
    }

    /// <summary>
    /// The name is scored with penalty 0 and each alias with penalty 1, and the lowest result wins;
    /// an exact alias match (1) therefore beats a name prefix (10).
    /// </summary>
    private static int Score(SearchIndex index, string query)
    {
        int result = ScoreTerm(index.Name, query, 0);
        // A name score of 0 is an exact match and cannot be beaten, so the aliases are not scored.
        if (result == 0) return result;
        foreach (var alias in index.Aliases) result = Math.Min(result, ScoreTerm(alias, query, 1));
        return result;
    }

    /// <summary>
    /// Tiers run from the cheapest and strongest match to the weakest: plain text equal, prefix and
    /// contains (0 to 20), whole-name pinyin (30 to 36), pinyin prefixes (40 to 46), pinyin
    /// contains (50 to 52), and matches starting at a later character (54 to 56). For "音乐" with
    /// FullPinyin "yinyue", the query "yinyue" scores 30, "yy" scores 32 and "yiny" scores 40.
    /// </summary>
    private static int ScoreTerm(SearchTerm term, string query, int aliasPenalty)
    {
        if (term.Normalized == query) return aliasPenalty;
        if (term.Normalized.StartsWith(query, StringComparison.Ordinal)) return 10 + aliasPenalty;
        if (term.Normalized.Contains(query, StringComparison.Ordinal)) return 20 + aliasPenalty;
        // Terms without readings carry copies of the normalized text in their pinyin fields, so
        // nothing past this point could match where the first three tests failed.
        if (!term.HasPinyin) return NoMatch;
        if (term.FullPinyin == query) return 30 + aliasPenalty;
        if (term.Initials == query) return 32 + aliasPenalty;
        // Unlike the FullPinyin string tests, these walk every reading of each character, so a
        // non-preferred reading of a multi-reading character can still match.
        if (MatchesTokens(term.Readings, query, 0, true)) return 34 + aliasPenalty;
        if (MatchesTokens(term.InitialReadings, query, 0, true)) return 36 + aliasPenalty;
        if (term.FullPinyin.StartsWith(query, StringComparison.Ordinal)) return 40 + aliasPenalty;
        if (term.Initials.StartsWith(query, StringComparison.Ordinal)) return 42 + aliasPenalty;
        if (MatchesTokens(term.Readings, query, 0, false)) return 44 + aliasPenalty;
        if (MatchesTokens(term.InitialReadings, query, 0, false)) return 46 + aliasPenalty;
        if (term.FullPinyin.Contains(query, StringComparison.Ordinal)) return 50 + aliasPenalty;
        if (term.Initials.Contains(query, StringComparison.Ordinal)) return 52 + aliasPenalty;
        // Retries from each later character, so a query can match a name from its middle, reading
        // by reading.
        for (int start = 1; start < term.Readings.Length; start++)
        {
            if (MatchesTokens(term.Readings, query, start, false)) return 54 + aliasPenalty;
            if (MatchesTokens(term.InitialReadings, query, start, false)) return 56 + aliasPenalty;
        }
        return NoMatch;
    }

    /// <summary>
    /// Tests whether the query can be spelled by taking one reading from each token in turn,
    /// starting at token start. It keeps the set of query offsets reached so far. With tokens
    /// [["yin"], ["yue", "le"]] and query "yinl", "yin" moves offset 0 to 3, then "le" covers the
    /// leftover "l" as a prefix and the match succeeds, unless requireWholeName demands that the
    /// final token's reading be consumed exactly.
    /// </summary>
    private static bool MatchesTokens(string[][] tokens, string query, int start, bool requireWholeName)
    {
        if (start >= tokens.Length) return false;
        bool headCanStart = false;
        // Quick rejection before any scratch work: some reading of the first token must begin with
        // the query's first character.
        foreach (var reading in tokens[start]) if (reading[0] == query[0]) { headCanStart = true; break; }
        if (!headCanStart) return false;

        var workspace = _matchWorkspace;
        // Scratch arrays are indexed by query offset from 0 to query.Length, hence capacity
        // query.Length + 1.
        if (workspace == null || workspace.Capacity < query.Length + 1)
        {
            workspace = new MatchWorkspace(query.Length + 1);
            // Avoid retaining a pathological thread-static allocation forever.
            if (query.Length <= 4095) _matchWorkspace = workspace;
        }
        var current = workspace.First;
        var next = workspace.Second;
        // The walk starts with one reachable state, offset 0 into the query.
        int currentCount = 1; current[0] = 0;
        for (int tokenIndex = start; tokenIndex < tokens.Length && currentCount > 0; tokenIndex++)
        {
            int nextCount = 0;
            // A fresh generation number marks the Seen slots for this token, so offsets reached
            // twice are queued once and the array never needs clearing between tokens.
            int generation = workspace.NextGeneration();
            for (int i = 0; i < currentCount; i++)
            {
                foreach (var reading in tokens[tokenIndex])
                {
                    int offset = current[i];
                    int remaining = query.Length - offset;
                    int compare = Math.Min(remaining, reading.Length);
                    if (compare == 0 || string.CompareOrdinal(query, offset, reading, 0, compare) != 0) continue;
                    // The leftover query fits inside this reading, so it is a prefix of the
                    // reading; this is how a partly typed last syllable is accepted.
                    if (remaining <= reading.Length)
                    {
                        if (!requireWholeName || (remaining == reading.Length && tokenIndex == tokens.Length - 1)) return true;
                        continue;
                    }
                    // Here the reading is shorter than the leftover query, so state stays below
                    // query.Length and within the arrays.
                    int state = offset + reading.Length;
                    if (workspace.Seen[state] != generation) { workspace.Seen[state] = generation; next[nextCount++] = state; }
                }
            }
            // The offsets reached through this token become the starting set for the next token;
            // an empty set ends the loop with no match.
            var swap = current; current = next; next = swap;
            currentCount = nextCount;
        }
        return false;
    }

    /// <summary>
    /// With no character at or above U+3000 the term has no readings, and all three text fields
    /// hold the normalized text.
    /// </summary>
    private static SearchTerm BuildTerm(string text)
    {
        var normalized = Normalize(text);
        if (!normalized.Any(character => character >= 0x3000))
            return new SearchTerm(normalized, normalized, normalized, Array.Empty<string[]>(), Array.Empty<string[]>(), false);

        var readings = new List<string[]>(); bool hasPinyin = false;
        for (int i = 0; i < normalized.Length;)
        {
            // Phrases is ordered longest key first, so at each position the longest phrase wins,
            // and "重命名" is chosen before any two-character entry could apply.
            var phrase = Phrases.FirstOrDefault(x => i + x.Key.Length <= normalized.Length
                && string.CompareOrdinal(normalized, i, x.Key, 0, x.Key.Length) == 0);
            if (phrase.Key != null)
            {
                // The phrase's context reading is placed first for each character, and FullPinyin
                // and Initials are built from first readings only.
                for (int p = 0; p < phrase.Key.Length; p++) readings.Add(ReadingsFor(phrase.Key[p], phrase.Value[p]));
                hasPinyin = true; i += phrase.Key.Length; continue;
            }
            int code = char.ConvertToUtf32(normalized, i); int width = code > 0xffff ? 2 : 1;
            // Characters without a reading become a single token of themselves, so "音乐player"
            // yields FullPinyin "yinyueplayer" and Initials "yyplayer".
            if (code >= 0x3000 && Pinyin.Value.TryGetValue(code, out var codeReadings)) { readings.Add(codeReadings); hasPinyin = true; }
            else readings.Add(new[] { normalized.Substring(i, width) });
            i += width;
        }
        if (!hasPinyin) return new SearchTerm(normalized, normalized, normalized, Array.Empty<string[]>(), Array.Empty<string[]>(), false);
        var tokens = readings.ToArray();
        // Each token's initials are the distinct first letters of its readings, so a character
        // read as "chong" or "zhong" gets ["c", "z"].
        var initialReadings = tokens.Select(x => x.Select(r => r[..1]).Distinct(StringComparer.Ordinal).ToArray()).ToArray();
        return new SearchTerm(normalized, string.Concat(tokens.Select(x => x[0])), string.Concat(initialReadings.Select(x => x[0])), tokens, initialReadings, true);
    }

    /// <summary>
    /// The preferred reading always comes first and is followed by any embedded readings, with
    /// duplicates removed.
    /// </summary>
    private static string[] ReadingsFor(int codePoint, string preferred)
    {
        var values = new List<string> { preferred };
        if (Pinyin.Value.TryGetValue(codePoint, out var embedded)) values.AddRange(embedded);
        return values.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Parses lines of the form "U+&lt;hex&gt;:&lt;comma-separated readings&gt;", with an optional
    /// '#' comment, into sorted parallel arrays. It prefers a gzip resource, falls back to an
    /// uncompressed one, and returns an empty table when neither exists. Identical raw text reuses
    /// its set id, identical normalized sets share one array, and equal reading strings are
    /// interned.
    /// </summary>
    private static PinyinTable LoadPinyin()
    {
        var codePoints = new SortedList<int, int>(45000);
        var readingSets = new List<string[]>();
        var setIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var rawReadingToId = new Dictionary<string, int>(StringComparer.Ordinal);
        var normalizedReadings = new Dictionary<string, string>(StringComparer.Ordinal);
        using var compressed = typeof(AppSearchService).Assembly.GetManifestResourceStream("AppSphere.PinyinData.gz");
        using var stream = compressed == null ? null : new GZipStream(compressed, CompressionMode.Decompress);
        using var fallback = stream == null ? typeof(AppSearchService).Assembly.GetManifestResourceStream("AppSphere.PinyinData") : null;
        using Stream? resource = stream ?? fallback;
        if (resource == null) return new PinyinTable(Array.Empty<int>(), Array.Empty<int>(), Array.Empty<string[]>());
        using var reader = new StreamReader(resource, Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (!line.StartsWith("U+", StringComparison.Ordinal)) continue;
            // A colon before index 3 would leave no hex digits after "U+", so such lines are
            // skipped.
            int colon = line.IndexOf(':'); if (colon < 3) continue;
            if (!int.TryParse(line.AsSpan(2, colon - 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code)) continue;
            int comment = line.IndexOf('#', colon + 1);
            var raw = line.Substring(colon + 1, (comment < 0 ? line.Length : comment) - colon - 1).Trim();
            if (rawReadingToId.TryGetValue(raw, out var rawId)) { codePoints[code] = rawId; continue; }
            // Normalize strips tone marks and turns u with diaeresis into 'v', so "lǜ" becomes
            // "lv", and the 'u' spelling is added too, giving ["lv", "lu"], so either way of
            // typing it matches.
            var values = raw.Split(',').Select(Normalize).Where(x => x.Length > 0)
                .SelectMany(x => x.IndexOf('v') >= 0 ? new[] { x, x.Replace('v', 'u') } : new[] { x }).Distinct(StringComparer.Ordinal).ToArray();
            if (values.Length == 0) continue;
            var fingerprint = string.Join(",", values);
            if (!setIds.TryGetValue(fingerprint, out var setId))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (normalizedReadings.TryGetValue(values[i], out var interned)) values[i] = interned;
                    else normalizedReadings.Add(values[i], values[i]);
                }
                setId = readingSets.Count;
                setIds.Add(fingerprint, setId); readingSets.Add(values);
            }
            rawReadingToId.Add(raw, setId);
            // SortedList keeps the code points ordered for the binary search in PinyinTable; a
            // repeated code point keeps the last line read.
            codePoints[code] = setId;
        }
        return new PinyinTable(codePoints.Keys.ToArray(), codePoints.Values.ToArray(), readingSets.ToArray());
    }

    /// <summary>
    /// Parallel arrays: _codePoints is sorted, and _readingSetIds[i] selects the shared reading set
    /// for _codePoints[i].
    /// </summary>
    private sealed class PinyinTable
    {
        private readonly int[] _codePoints, _readingSetIds;
        private readonly string[][] _readingSets;
        public PinyinTable(int[] codePoints, int[] readingSetIds, string[][] readingSets)
        { _codePoints = codePoints; _readingSetIds = readingSetIds; _readingSets = readingSets; }
        public int Count => _codePoints.Length;
        public bool TryGetValue(int codePoint, out string[] value)
        { int i = Array.BinarySearch(_codePoints, codePoint); value = i < 0 ? Array.Empty<string>() : _readingSets[_readingSetIds[i]]; return i >= 0; }
    }

    /// <summary>
    /// A null value only hits the cache after it has once been stored, because the check also
    /// requires a stored result.
    /// </summary>
    private static string NormalizeQuery(string? value)
    {
        // The UI emits the same value repeatedly and commands often call Search
        // immediately afterwards. Cache only the sent query's normalized result.
        if (_lastQuery == value && _lastNormalizedQuery != null) return _lastNormalizedQuery;
        var normalized = Normalize(value);
        // Queries longer than 4096 characters are not kept, so one huge paste does not stay
        // referenced by the thread.
        if ((value?.Length ?? 0) <= 4096) { _lastQuery = value; _lastNormalizedQuery = normalized; }
        return normalized;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased; NFKC folds full-width forms such as "ＡＢ" to "AB",
    /// and NFD splits accents off so "é" leaves only "e". Thus "Visual Studio Code" becomes
    /// "visualstudiocode".
    /// </summary>
    private static string Normalize(string? value)
    {
        if (String.IsNullOrWhiteSpace(value)) return "";
        var normalized = value.Normalize(NormalizationForm.FormKC).Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            // After NFD, ü arrives as 'u' followed by U+0308; both units collapse into 'v', the
            // pinyin spelling used by the reading table.
            if ((c == 'u' || c == 'U') && i + 1 < normalized.Length && normalized[i + 1] == '\u0308') { sb.Append('v'); i++; continue; }
            if (char.IsHighSurrogate(c) && i + 1 < normalized.Length && char.IsLowSurrogate(normalized[i + 1]))
            {
                // Append both units only when they form a letter/digit CJK extension.
                if (char.IsLetterOrDigit(normalized, i)) sb.Append(c).Append(normalized[i + 1]);
                // Skips the low surrogate whether or not the pair was kept, so it is never tested
                // on its own.
                i++;
            }
            else if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// SourceName and SourceAliases hold the raw inputs the terms were built from; GetIndex
    /// compares them to detect a stale entry.
    /// </summary>
    private sealed class SearchIndex
    {
        public SearchIndex(string sourceName, string[] sourceAliases, SearchTerm name, SearchTerm[] aliases, long lastAccess)
        { SourceName = sourceName; SourceAliases = sourceAliases; Name = name; Aliases = aliases; LastAccess = lastAccess; }
        public string SourceName { get; }
        public string[] SourceAliases { get; }
        public SearchTerm Name { get; }
        public SearchTerm[] Aliases { get; }
        public long LastAccess { get; set; }
    }

    /// <summary>
    /// Readings holds one array per character of alternative readings, preferred first;
    /// InitialReadings mirrors it with first letters only.
    /// </summary>
    private sealed class SearchTerm
    {
        public SearchTerm(string normalized, string fullPinyin, string initials, string[][] readings, string[][] initialReadings, bool hasPinyin)
        { Normalized = normalized; FullPinyin = fullPinyin; Initials = initials; Readings = readings; InitialReadings = initialReadings; HasPinyin = hasPinyin; }
        public string Normalized { get; }
        public string FullPinyin { get; }
        public string Initials { get; }
        public string[][] Readings { get; }
        public string[][] InitialReadings { get; }
        public bool HasPinyin { get; }
    }

    /// <summary>
    /// Position is the item's index in the input, used only to break ties between equal scores.
    /// </summary>
    private readonly struct SearchMatch
    {
        public SearchMatch(LauncherItem item, int score, int position) { Item = item; Score = score; Position = position; }
        public LauncherItem Item { get; }
        public int Score { get; }
        public int Position { get; }
    }

    /// <summary>
    /// Three scratch arrays indexed by query offset: First and Second swap roles as the current and
    /// next offset sets, and Seen records the generation in which each offset was queued.
    /// </summary>
    private sealed class MatchWorkspace
    {
        private int _generation;
        public MatchWorkspace(int capacity) { First = new int[capacity]; Second = new int[capacity]; Seen = new int[capacity]; }
        public int Capacity => First.Length;
        public int[] First { get; }
        public int[] Second { get; }
        public int[] Seen { get; }
        public int NextGeneration()
        {
            // Before the counter would overflow, Seen is cleared and numbering restarts at 1, so a
            // stale stamp can never equal a new generation.
            if (_generation == int.MaxValue) { Array.Clear(Seen, 0, Seen.Length); _generation = 0; }
            return ++_generation;
        }
    }

}
