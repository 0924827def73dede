namespace AppSphere;

using System.IO;
using System.Text;

public static class AppSearchService
{
	private const int NoMatch = int.MaxValue;
	private static readonly object CacheLock = new();
	private static readonly Dictionary<Guid, SearchIndex> Cache = [];
	private static readonly Lazy<Dictionary<int, string[]>> Pinyin = new(LoadPinyin);
	private static long _accessClock;
	private static readonly KeyValuePair<string, string[]>[] Phrases = new Dictionary<string, string[]>
	{
		["音乐"] = ["yin", "yue"], ["乐器"] = ["yue", "qi"], ["乐谱"] = ["yue", "pu"], ["快乐"] = ["kuai", "le"],
		["重庆"] = ["chong", "qing"], ["重复"] = ["chong", "fu"], ["重新"] = ["chong", "xin"], ["重命名"] = ["chong", "ming", "ming"], ["重要"] = ["zhong", "yao"], ["重量"] = ["zhong", "liang"],
		["银行"] = ["yin", "hang"], ["行业"] = ["hang", "ye"], ["行情"] = ["hang", "qing"], ["行长"] = ["hang", "zhang"], ["运行"] = ["yun", "xing"], ["旅行"] = ["lv", "xing"], ["执行"] = ["zhi", "xing"], ["发行"] = ["fa", "xing"],
		["长城"] = ["chang", "cheng"], ["长江"] = ["chang", "jiang"], ["长沙"] = ["chang", "sha"], ["长安"] = ["chang", "an"], ["成长"] = ["cheng", "zhang"], ["长大"] = ["zhang", "da"],
		["调试"] = ["tiao", "shi"], ["调整"] = ["tiao", "zheng"], ["调用"] = ["diao", "yong"], ["调度"] = ["diao", "du"],
		["下载"] = ["xia", "zai"], ["上传"] = ["shang", "chuan"], ["文件夹"] = ["wen", "jian", "jia"], ["应用"] = ["ying", "yong"]
	}.OrderByDescending(x => x.Key.Length).ToArray();

	public static bool IsPinyinDataAvailable => Pinyin.Value.Count > 0;
	public static void WarmUp() => _ = Pinyin.Value;

	public static IReadOnlyList<LauncherItem> Search(IEnumerable<LauncherItem> items, string query)
	{
		if (items == null) throw new ArgumentNullException(nameof(items));
		var normalized = Normalize(query);
		var source = items.ToList();
		if (normalized.Length == 0) return source;
		return source
			.Select(item => new { Item = item, Score = Score(GetIndex(item.Id, item.Name, item.SearchAliases), normalized) })
			.Where(x => x.Score != NoMatch)
			.OrderBy(x => x.Score)
			.Select(x => x.Item)
			.ToList();
	}

	public static int GetMatchScore(Guid id, string name, IEnumerable<string> aliases, string query)
	{
		var normalized = Normalize(query);
		if (normalized.Length == 0) return 0;
		var score = Score(GetIndex(id, name, aliases), normalized);
		return score == NoMatch ? -1 : score;
	}

	public static void ClearCache() { lock (CacheLock) Cache.Clear(); }

	private static SearchIndex GetIndex(Guid id, string name, IEnumerable<string>? aliases)
	{
		name ??= "";
		var aliasValues = aliases?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() ?? Array.Empty<string>();
		var signatureBuilder = new StringBuilder().Append(name.Length).Append(':').Append(name);
		foreach (var alias in aliasValues) signatureBuilder.Append('|').Append(alias.Length).Append(':').Append(alias);
		var signature = signatureBuilder.ToString();
		lock (CacheLock)
		{
			if (Cache.TryGetValue(id, out var existing) && existing.Signature == signature)
			{
				existing.LastAccess = ++_accessClock;
				return existing;
			}
			var index = new SearchIndex(signature, BuildTerm(name), aliasValues.Select(BuildTerm).ToArray(), ++_accessClock);
			Cache[id] = index;
			if (Cache.Count > 4096)
			{
				foreach (var stale in Cache.OrderBy(x => x.Value.LastAccess).Take(1024).Select(x => x.Key).ToArray()) Cache.Remove(stale);
			}
			return index;
		}
	}

	private static int Score(SearchIndex index, string query)
	{
		var best = ScoreTerm(index.Name, query, 0);
		if (best == 0) return best;
		foreach (var alias in index.Aliases) best = Math.Min(best, ScoreTerm(alias, query, 1));
		return best;
	}

	private static int ScoreTerm(SearchTerm term, string query, int aliasPenalty)
	{
		if (term.Normalized == query) return aliasPenalty;
		if (term.Normalized.StartsWith(query, StringComparison.Ordinal)) return 10 + aliasPenalty;
		if (term.Normalized.IndexOf(query, StringComparison.Ordinal) >= 0) return 20 + aliasPenalty;
		if (!term.HasPinyin) return NoMatch;
		if (term.FullPinyin == query) return 30 + aliasPenalty;
		if (term.Initials == query) return 32 + aliasPenalty;
		if (MatchesTokens(term.Readings, query, 0, true)) return 34 + aliasPenalty;
		if (MatchesTokens(term.InitialReadings, query, 0, true)) return 36 + aliasPenalty;
		if (term.FullPinyin.StartsWith(query, StringComparison.Ordinal)) return 40 + aliasPenalty;
		if (term.Initials.StartsWith(query, StringComparison.Ordinal)) return 42 + aliasPenalty;
		if (MatchesTokens(term.Readings, query, 0, false)) return 44 + aliasPenalty;
		if (MatchesTokens(term.InitialReadings, query, 0, false)) return 46 + aliasPenalty;
		if (term.FullPinyin.IndexOf(query, StringComparison.Ordinal) >= 0) return 50 + aliasPenalty;
		if (term.Initials.IndexOf(query, StringComparison.Ordinal) >= 0) return 52 + aliasPenalty;
		for (var skip = 1; skip < term.Readings.Length; skip++)
		{
			if (MatchesTokens(term.Readings, query, skip, false)) return 54 + aliasPenalty;
			if (MatchesTokens(term.InitialReadings, query, skip, false)) return 56 + aliasPenalty;
		}
		return NoMatch;
	}

	private static bool MatchesTokens(string[][] tokens, string query, int start, bool requireWholeName)
	{
		if (start >= tokens.Length || tokens[start].All(x => x[0] != query[0])) return false;
		var positions = new HashSet<int> { 0 };
		for (var i = start; i < tokens.Length && positions.Count > 0; i++)
		{
			var next = new HashSet<int>();
			foreach (var pos in positions)
			{
				foreach (var reading in tokens[i])
				{
					var remaining = query.Length - pos;
					var compareLength = Math.Min(remaining, reading.Length);
					if (compareLength == 0 || string.CompareOrdinal(query, pos, reading, 0, compareLength) != 0) continue;
					if (remaining <= reading.Length)
					{
						if (!requireWholeName || (remaining == reading.Length && i == tokens.Length - 1)) return true;
					}
					else next.Add(pos + reading.Length);
				}
			}
			positions = next;
		}
		return false;
	}

	private static SearchTerm BuildTerm(string text)
	{
		var normalized = Normalize(text);
		var tokens = new List<string[]>();
		var hasPinyin = false;
		for (var i = 0; i < normalized.Length;)
		{
			var phrase = Phrases.FirstOrDefault(x => i + x.Key.Length <= normalized.Length && string.CompareOrdinal(normalized, i, x.Key, 0, x.Key.Length) == 0);
			if (phrase.Key != null)
			{
				for (var p = 0; p < phrase.Key.Length; p++) tokens.Add(ReadingsFor(phrase.Key[p], phrase.Value[p]));
				hasPinyin = true;
				i += phrase.Key.Length;
				continue;
			}
			var codePoint = char.ConvertToUtf32(normalized, i);
			var length = codePoint > 0xffff ? 2 : 1;
			if (Pinyin.Value.TryGetValue(codePoint, out var readings))
			{
				tokens.Add(readings);
				hasPinyin = true;
			}
			else tokens.Add([normalized.Substring(i, length)]);
			i += length;
		}
		var readingArray = tokens.ToArray();
		var initialArray = readingArray.Select(x => x.Select(r => r[..1]).Distinct(StringComparer.Ordinal).ToArray()).ToArray();
		return new SearchTerm(
			normalized,
			string.Concat(readingArray.Select(x => x[0])),
			string.Concat(initialArray.Select(x => x[0])),
			readingArray,
			initialArray,
			hasPinyin);
	}

	private static string[] ReadingsFor(int codePoint, string preferred)
	{
		var readings = new List<string> { preferred };
		if (Pinyin.Value.TryGetValue(codePoint, out var dictionary)) readings.AddRange(dictionary);
		return readings.Distinct(StringComparer.Ordinal).ToArray();
	}

	private static Dictionary<int, string[]> LoadPinyin()
	{
		var values = new Dictionary<int, string[]>();
		using var stream = typeof(AppSearchService).Assembly.GetManifestResourceStream("AppSphere.PinyinData");
		if (stream == null) return values;
		using var reader = new StreamReader(stream, Encoding.UTF8);
		string? line;
		while ((line = reader.ReadLine()) != null)
		{
			if (!line.StartsWith("U+", StringComparison.Ordinal)) continue;
			var colon = line.IndexOf(':');
			if (colon < 3 || !int.TryParse(line[2..colon], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var codePoint)) continue;
			var comment = line.IndexOf('#', colon + 1);
			var readings = line[(colon + 1)..(comment < 0 ? line.Length : comment)].Split(',')
				.Select(Normalize).Where(x => x.Length > 0)
				.SelectMany(x => x.IndexOf('v') >= 0 ? new[] { x, x.Replace('v', 'u') } : new[] { x })
				.Distinct(StringComparer.Ordinal).ToArray();
			if (readings.Length > 0) values[codePoint] = readings;
		}
		return values;
	}

	private static string Normalize(string? value)
	{
		if (string.IsNullOrWhiteSpace(value)) return "";
		var text = value.Normalize(NormalizationForm.FormKC).Normalize(NormalizationForm.FormD);
		var output = new StringBuilder(text.Length);
		for (var i = 0; i < text.Length; i++)
		{
			var ch = text[i];
			if ((ch == 'u' || ch == 'U') && i + 1 < text.Length && text[i + 1] == '\u0308')
			{
				output.Append('v');
				i++;
				continue;
			}
			if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
			{
				if (char.IsLetterOrDigit(text, i)) output.Append(ch).Append(text[i + 1]);
				i++;
				continue;
			}
			if (char.IsLetterOrDigit(ch)) output.Append(char.ToLowerInvariant(ch));
		}
		return output.ToString();
	}

	private sealed class SearchIndex(string signature, SearchTerm name, SearchTerm[] aliases, long lastAccess)
	{
		public string Signature { get; } = signature;
		public SearchTerm Name { get; } = name;
		public SearchTerm[] Aliases { get; } = aliases;
		public long LastAccess { get; set; } = lastAccess;
	}

	private sealed class SearchTerm(string normalized, string fullPinyin, string initials, string[][] readings, string[][] initialReadings, bool hasPinyin)
	{
		public string Normalized { get; } = normalized;
		public string FullPinyin { get; } = fullPinyin;
		public string Initials { get; } = initials;
		public string[][] Readings { get; } = readings;
		public string[][] InitialReadings { get; } = initialReadings;
		public bool HasPinyin { get; } = hasPinyin;
	}
}
