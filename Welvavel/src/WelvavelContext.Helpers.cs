/*
 * Static helpers and small state holders for the application context, grouped in one partial part.
 * Encoder arguments, formatted numbers and quantities, truncated text blocks, reply-field lookups
 * and daily or current weather numbers are built by helpers that take their inputs and outputs
 * through the small structs passed by ref. File listings, song-query parsing and pushes of voice
 * and weather state to Dock sit alongside. The remaining classes and records hold per-session
 * state for captions, meetings, FPS sampling and image inspection.
 */
#pragma warning disable CA2109
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
	/// <summary>
	/// A positive mbps replaces the quality arguments with a fixed bitrate triple; otherwise the
	/// given quality arguments are appended unchanged.
	/// </summary>
	private static void AddQualityArgs(string[] quality, ref EncodeArgs enc)
	{
		if (enc.mbps > 0)
		{
			// Integer math: mbps=8 gives 8M, maxrate 12M and bufsize 16M, while mbps=3 gives
			// maxrate 4M because 9/2 truncates.
			enc.args.AddRange(["-b:v", $"{enc.mbps}M", "-maxrate", $"{enc.mbps * 3 / 2}M", "-bufsize", $"{enc.mbps * 2}M"]);
		}
		else enc.args.AddRange(quality);
	}
	/// <summary>
	/// FileInfo.Extension keeps the dot and is lowercased here, so exts must be lowercase with a
	/// leading dot, such as ".mp4"; a missing directory yields an empty sequence.
	/// </summary>
	internal static IEnumerable<FileInfo> FilesByExt(string dir, params string[] exts) =>
		Directory.Exists(dir)
			? new DirectoryInfo(dir).EnumerateFiles().Where(f => exts.Contains(f.Extension.ToLowerInvariant()))
			: [];
	/// <summary>
	/// mtime is the local last-write time converted to Unix milliseconds through the local offset.
	/// </summary>
	internal static object FileEntry(FileInfo f, string kind) =>
		new
		{
			path = f.FullName,
			name = f.Name,
			kind,
			size = f.Length,
			mtime = new DateTimeOffset(f.LastWriteTime).ToUnixTimeMilliseconds()
		};
	/// <summary>
	/// Values of 1000 or more get two decimals with grouping, values from 1 get dec decimals, and
	/// smaller values keep about four significant digits.
	/// </summary>
	private static string FormatNumber(decimal v, int dec, ref NumberStyle fmt)
	{
		decimal x = Math.Abs(v);
		if (x == 0) return "0";
		if (x >= 1000) return Math.Round(v, 2).ToString("#,##0.##", fmt.culture);
		if (x >= 1)    return Math.Round(v, dec).ToString("#,##0." + new string('#', dec), fmt.culture);
		// For 0.0123456, Log10 is about -1.91, its floor is -2, so keep = 4+2-1 = 5 and the result
		// is "0.01235"; the cap of 12 matches the twelve # in the format.
		int keep = Math.Min(12, 4 - (int)Math.Floor(Math.Log10((double)x)) - 1);
		return Math.Round(v, keep).ToString("0.############", fmt.culture);
	}
	private static string FormatQuantity(decimal v, Unit u, int dec, ref NumberStyle fmt)
	{
		// Gold units get a " × " separator, except when L.Code is "tr".
		bool g = u.Code?.StartsWith("gold:") == true && L.Code != "tr";
		return FormatNumber(v, dec, ref fmt) + (g ? " × " : " ") + u.Name;
	}
	/// <summary>
	/// Empty blocks are dropped; longer ones are cut to limit characters and marked with an
	/// ellipsis.
	/// </summary>
	private static void AddBlock(string block, ref BlockList blocks)
	{
		if (block.Length > 0)
			blocks.parts.Add(block.Length > blocks.limit ? block[..blocks.limit] + "…" : block);
	}
	/// <summary>
	/// Same filter as FilesByExt, but materialized with the most recently written file first.
	/// </summary>
	internal static List<FileInfo> NewestFilesByExt(string dir, params string[] exts) =>
		Directory.Exists(dir)
			? new DirectoryInfo(dir).EnumerateFiles().Where(f => exts.Contains(f.Extension.ToLowerInvariant()))
				.OrderByDescending(f => f.LastWriteTime).ToList()
			: [];
	internal static string HoldingName(Holding h) =>
		h.Kind == "gold"
			? FinanceAssets.AlertName(new PriceAlert { Kind = "gold", Code = h.Code })
			: h.Code;
	private static string FieldValue(string label, int index, ref ReplyText reply)
	{
		// label is inserted as regex text, so alternatives joined with | work; the first line
		// starting (after *, # or spaces) with the label and an ASCII or full-width colon wins,
		// else the line at index, else "".
		string l = reply.lines.FirstOrDefault(x => Regex.IsMatch(x, @$"^[*#\s]*({label})\s*[:：]", RegexOptions.IgnoreCase)) ?? reply.lines.ElementAtOrDefault(index) ?? "";
		// Strips a leading label of up to 16 non-colon characters plus its colon and bold markers,
		// then surrounding quote and asterisk characters.
		return Regex.Replace(l, @"^[*#\s]*[^:：]{1,16}[:：]\**\s*", "").Trim().Trim('"', '“', '”', '*', '«', '»', '「', '」');
	}
	internal static (string? Query, string Provider) ParseSongQuery(Match m)
	{
		string q = Regex.Replace(m.Groups["q"].Value, @"\s+(?:adl[ıi]\s+|isimli\s+)?(?:[şs]ark[ıi]s[ıi]n[ıi]|[şs]ark[ıi]s[ıi]|t[üu]rk[üu]s[üu]n[üu]|par[çc]as[ıi]n[ıi])$", "", RegexOptions.IgnoreCase);
		q = Regex.Replace(q, @"'(n[ıiuü]n|[ıiuü]n|y[ıiuü]|[ıiuü]|n[ıiuü]|s)(?=\s|$)", "").Trim(' ', '\'', '"', ',');
		string pl = m.Groups["p"].Value.ToLowerInvariant();
		// "youtube music" must be tested before "youtube" because it also starts with "youtube".
		string p = pl.StartsWith("youtube music") ? "music" : pl.StartsWith("youtube") ? "youtube" : pl.StartsWith("spotify") ? "spotify" : "";
		// Queries shorter than two characters or matching any of the three word patterns are
		// rejected as (null, "").
		if (q.Length < 2 || Rx(q, @"\bsonraki\b|\bsıradaki\b|\bönceki\b|\bduraklat\b|\bdevam\b|\bdurdur\b").Success
			|| Rx(q, @"\b(bul|ara|kim|nedir|nasıl)\b").Success
			|| Rx(q, @"\b(ilk|ikinci|[üu][çc][üu]nc[üu]|onuncu|\d+\.?)\s*şarkı\b").Success) return (null, "");
		q = Regex.Replace(q, @"\s+by\s+", " ");
		q = Regex.Replace(q, @"\bklibini$", "klip");
		q = Regex.Replace(q, @"\bvideosunu$", "videosu");
		return (q, p);
	}
	internal static bool SameText(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
	private void PushVoiceSetup(string t)
	{
		Ui.Post(() => Dock.Push("voice", new { kind = "setup", text = t }));
	}
	private void PushVoiceReady() => Dock.Push("voice", new { kind = "ready", state = VoiceState() });
	/// <summary>
	/// Returns NaN when the field, the day index or a numeric value is missing, unlike
	/// CurrentNumber, which returns 0.
	/// </summary>
	private static double DailyNumber(string field, ref DailyCtx fc)
		=> Json.Obj(fc.daily, field) is JsonElement arr
			&& AiCatalog.EnumerateArrayOrEmpty(arr).ElementAtOrDefault(fc.day) is JsonElement e && e.ValueKind == JsonValueKind.Number
			? e.GetDouble() : double.NaN;
	private static double CurrentNumber(string k, ref CurrentCtx now) => Json.Obj(now.cur, k) is JsonElement e && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0;
	private void PushWeather() => Dock.Push("wx", WxDto());
	// Derleyicinin yerel işlev kapanışları: yukarıdaki yardımcıların ref ile aldığı durumlar.
	struct EncodeArgs { public List<string> args; public int mbps; }
	struct NumberStyle { public IFormatProvider culture; }
	struct BlockList { public int limit; public List<string> parts; }
	struct ReplyText { public IEnumerable<string> lines; }
	struct DailyCtx { public JsonElement daily; public int day; }
	struct CurrentCtx { public JsonElement cur; }
	/// <summary>ConvInspect'in kapanışı: boyutları arka planda okuyan ReadSize.</summary>
	sealed class InspectState
	{
		public string path = "", format = "";
		public int w, h;
		public void ReadSize()
		{
			// Disposing the image releases the file that Image.FromFile holds open.
			using var img = System.Drawing.Image.FromFile(path);
			w = img.Width; h = img.Height;
		}
	}
	sealed record Unit(Dim Dim, string Sym, decimal Factor, string? Code = null, string? Tr = null)
	{
		public string Name => Tr is null ? Sym : L.T(Tr, Sym);
	}
	sealed record ChatSetting(string Key, string Kind, string[] Values, string Desc, string Tr, string En, string? Premium = null);
	/// <summary>
	/// Min starts at double.MaxValue so the first sample always replaces it.
	/// </summary>
	sealed class FpsSession { public double Min = double.MaxValue, Max; public long ActiveSince; public int[] Last = null!; public readonly long[] Hist = new long[FpsShared.Buckets]; }
	sealed class CapSession
	{
		public RecAudioSource? Src;
		public readonly List<float> Seg = [];
		public readonly object Gate = new();
		public readonly CancellationTokenSource Cts = new();
		public string? Error;
		public string Lang = "", LastLang = "";
		public long LastWordAt;
		public readonly List<Voice.CapWord> BufDone = [];
		public List<Voice.CapWord> Guess = [];
		public string History = "";
		public readonly CapStream Orig = new(), Tr = new();
		public readonly List<Voice.CapWord> Unit = [];
		public string UnitLang = "";
		public readonly Queue<(string What, string Lang, long At)> TrQueue = [];
		public readonly Dictionary<string, long> Stops = [];
		public readonly List<string> TrContext = [];
		public int TrCount;
		public long TrMs;
		public readonly SemaphoreSlim Work = new(0);
		/// <summary>
		/// Releasing only at count zero keeps the count at most one, so several pokes before the
		/// worker waits wake it once.
		/// </summary>
		public void Poke() { if (Work.CurrentCount == 0) Work.Release(); }
	}
	// Yerel komutlar aynı alanlara başka adlarla da verir: Cmd, Nav ve CallToAction açılacak paneldir,
	// Note cevabın istediği Premium özelliği. Okuyan (HandleIntentAsync) Panel ve Premium'a bakar.
	public sealed record LocalReply(string Text, List<string>? Actions = null, string? Panel = null, string? Query = null, string? Premium = null, string? Play = null, string? Lang = null,
		string? Cmd = null, string? Note = null, string? Nav = null, string? CallToAction = null, string? ActionTab = null, string? ActionUrl = null, string? ActionLabel = null, string? ActionMessage = null)
	{
		public List<string> Actions { get; init; } = Actions ?? [];
		/// <summary>
		/// Explicit Panel wins, then Cmd, Nav and CallToAction in that order.
		/// </summary>
		public string? Panel { get; init; } = Panel ?? Cmd ?? Nav ?? CallToAction;
		public string? Premium { get; init; } = Premium ?? Note;
	}
	sealed class MeetSession
	{
		public RecAudioSource? Sys, Mic;
		public readonly PcmMix Mix = new();
		public readonly List<(double At, string Text)> Lines = [];
		/// <summary>
		/// Start time is local and is set when the session object is created.
		/// </summary>
		public DateTime Started = DateTime.Now;
		public double Heard;
		public string? App;
		public string Lang = "auto", State = "recording", Summary = "", Error = "";
		public string NoteId = "", Title = "", FolderId = "", FolderName = "", SuggestId = "", SuggestName = "";
		public List<string> Todos = [];
		public bool FolderNew;
		public Task? Loop;
		public readonly CancellationTokenSource Cts = new();
	}
	sealed partial class PcmMix { public bool Two;
		/// <summary>
		/// Both appends take the same gate lock, so producers of the two streams never modify the
		/// buffers concurrently.
		/// </summary>
		public void AddA(float[] x) { lock (gate) a.AddRange(x); }
		public void AddB(float[] x) { lock (gate) b.AddRange(x); } }
}
