using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext {
    public readonly DockForm Dock;
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem dndItem;

    // ---- ANNOUNCEMENTS - everyone ------------------------------------------
    //
    // One, small file every copy of Welvavel reads. A line in it - "X is down",
    // "the beta changed" - reaches the tray as a normal notification.
    //
    // It is read; nothing on it is ever run, and a link in one is checked to
    // be https before Welvavel opens it for the user.
    private static readonly string AnnounceUrl = $"{WelvavelSite.Url}/announcements.json";
    // One client, not one per check.
    private static readonly HttpClient announceHttp = new() {Timeout = TimeSpan.FromSeconds(15)};
    private bool announceBusy;

    private static readonly Dictionary<string, string> mixIcons = new();

    private AudioRecorder? arec;
    private bool arecEncoding;
    private System.Windows.Forms.Timer? arecTick;

    private double benchLast;
    private BenchRec? bench;
    private long benchArmedUntil;
    private bool benchHooked;
    private static readonly Regex BenchWords;
    private static readonly Regex BenchStopWords;
    private static readonly Regex BenchStartWords;

    private int fontSearch;

    private Process? recorder;
    // Set from a recording start's second check until that start ends.
    private bool recStarting;
    private HdrVideoSource? recHdr;
    private RecAudioSource? recSys;
    private RecAudioSource? recMic;
    private string? recPath;
    private DateTime recSince;
    private static readonly SemaphoreSlim ffmpegSetup;
    private static Dictionary<string, string>? hwEncoders;
    private static Task<Dictionary<string, string>>? hwProbe;

    private static readonly Dictionary<string, List<Unit>> Units;
    private static readonly string[] UnitSuffixes;
    private const string NumRx = "-?\\d+(?:[.,]\\d+)*(?:\\s*(?:bin|milyon|milyar|thousand|million|billion))?";
    private static readonly Regex[] ConvertRx;

    public static readonly string[] Costumes;
    private static readonly (string id, int hours, string tr, string en)[] Gifts;

    private string? meetingApp;
    private int meetingMissedAt;
    private int mailQueued;
    private static readonly CultureInfo Tr;
    private System.Windows.Forms.Timer? roomsClock;
    private bool premiumWas;
    private bool levelGame;
    private static readonly HashSet<string> PremiumCommands;
    private CancellationTokenSource? calWatch;
    private CancellationTokenSource? mailWatch;
    private LyricsInfo? lyricsNow;
    private static readonly TimeSpan IdleForUpdate = TimeSpan.FromMinutes(1);
    private bool roomsBooted;

    private static readonly Regex ActionTags;
    private List<string>? answerSources;
    private string? featurePanel;
    private string? featureQuery;
    private static readonly Regex TopicScreen;
    private static readonly Regex TopicHoldings;
    private static readonly Regex TopicTodo;
    private static readonly Regex TopicNotes;
    private static readonly Regex TopicRemind;
    private static readonly Regex TopicRoutine;
    private static readonly Regex TopicGames;
    private static readonly Regex TopicAchv;
    private static readonly Regex TopicCaptures;
    private static readonly Regex TopicSystem;
    private static readonly Regex TopicSettings;
    private static readonly Regex TopicSpeed;
    private static readonly Regex TopicMoney;
    private static readonly string[] OnOff;
    private static ChatSetting[]? chatSettings;
    private static readonly Dictionary<string, string> LangNative;
    private static readonly Dictionary<string, string> CostumeAchv;
    private static readonly (string code, string rx)[] LangWords;
    private static readonly Regex TidyRx;

    private static readonly string[] ConvImages;
    private static readonly string[] ConvVideos;
    private static readonly string[] ConvDocs;
    private const long ConvImageMax = 60L * 1024 * 1024;
    private CancellationTokenSource? convCts;
    private bool convBusy;
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<string>> convCanvas;
    private static readonly JsonElement NoOpts;
    private static readonly HashSet<string> AudioExt;
    private static readonly HashSet<string> DocExt;
    private static readonly HashSet<string> ArchiveExt;
    private static readonly HashSet<string> AppExt;
    private static readonly HashSet<string> LinkExt;
    private static readonly Dictionary<string, (int, int, string, string)> ResizePresets;

    private static readonly CultureInfo TrFin;
    private static readonly Regex AmountRx;
    private static readonly Regex PreCurRx;

    public static readonly string[] OverlayAll = Overlay.Stats.Select(s => s.Key).ToArray();
    private OverlayWindow? overlayWin;
    private int fpsActivePid;
    private long fpsPrunedAt;
    private long overlayPreviewUntil;
    private bool overlayHooked;

    private CapSession? caps;
    private CaptionWindow? capWin;
    private System.Windows.Forms.Timer? capTimer;
    private static readonly Regex SoftEnd = new(@"[\.\?!:;…,](?!\d)(\s|$)");
    private static readonly Regex PronounI = new(@"\bi\b");
    private static readonly Regex SentenceEnd = new(@"[\.\?!…]");
    private static readonly System.Globalization.CultureInfo TrC = System.Globalization.CultureInfo.InvariantCulture;

    public const string OwnSite = "https://companion.example";
    private static readonly Dictionary<string, string> Sites = new(StringComparer.OrdinalIgnoreCase) {
        ["your preferences"] = "settings.html",
    };
    private static readonly HashSet<string> AppFirst = new(StringComparer.OrdinalIgnoreCase);
    private MeetSession? meet;

    private static readonly HttpClient musicHttp;
    private const string SpotifyRows = "(() => { const out = []; for (const r of document.querySelectorAll('[role=\"row\"]')) {\r\n  const a = r.querySelector('a[href*=\"/track/\"]'); if (!a) continue;\r\n  const id = ((a.getAttribute('href') || '').match(/\\/track\\/([A-Za-z0-9]{22})/) || [])[1];\r\n  if (!id || out.some(x => x.id === id)) continue;\r\n  const artists = [...new Set([...r.querySelectorAll('a[href*=\"/artist/\"]')].map(x => x.textContent.trim()).filter(Boolean))];\r\n  out.push({ id, title: a.textContent.trim(), artist: artists.join(', '), album: r.querySelector('a[href*=\"/album/\"]')?.textContent.trim() || '',\r\n    dur: (r.innerText.match(/\\b\\d{1,2}:\\d{2}\\b/g) || []).pop() || '', img: r.querySelector('img')?.src || '' });\r\n  if (out.length >= 10) break; } return out.length ? JSON.stringify(out) : null; })()";
    private int spotifySeq;
    private const string SpotifyLinks = "(() => { const out = []; for (const a of document.querySelectorAll('a[href*=\"/track/\"]')) {\r\n  const m = (a.getAttribute('href') || '').match(/\\/track\\/([A-Za-z0-9]{22})/);\r\n  const row = a.closest('[data-testid=\"tracklist-row\"],[role=\"row\"]');\r\n  const ar = row ? [...row.querySelectorAll('a[href*=\"/artist/\"]')].map(x => x.textContent.trim()).join(' ') : '';\r\n  if (m && !out.some(x => x.id === m[1])) out.push({ id: m[1], t: a.textContent.trim(), a: ar });\r\n  if (out.length >= 6) break; } return out.length ? JSON.stringify(out) : null; })()";
    private const string PlayVerb = "(?:a[çc]|oynat|[çc]al|ba[şs]lat|dinlet|izlet|koy|g[öo]ster)\\w*(?:\\s+m[ıiuü]s[ıiuü]n)?";
    private const string SongWord = "(?:[şs]ark[ıi]s[ıi]n[ıi]|[şs]ark[ıi]s[ıi]|t[üu]rk[üu]s[üu]n[üu]|par[çc]as[ıi]n[ıi])";
    private const string VideoWord = "(?:videosunu|videosu|videolar[ıi]n[ıi]|videolar[ıi]|klibini|klibi)";
    private const string Platform = "(?<p>youtube music'?(?:de|den|te|ten)|youtube'?(?:da|dan|ta|tan)|spotify'?(?:da|dan|ta|tan)|(?:spotify|youtube) (?:ile|[üu]zerinden))";

    private int alertTick;

    private Process? replay;
    private string? replayDir;
    private string? replayExt;
    private int replayWrap;
    private int replaySecs;
    private HdrVideoSource? replayHdr;
    private bool replayBusy;
    private bool replayFailed;
    private bool replaySaving;
    private bool replayHid;
    private long replayLastWanted;
    private long replayAway;
    private nint replayMon;
    private System.Windows.Forms.Timer? replayTimer;
    private const int ReplaySeg = 2;
    private static readonly Regex ClipWords;

    private DateTime restNext;
    private static readonly HashSet<string> VideoPlayers;
    private static readonly HashSet<string> Browsers;
    private static readonly string[] VideoSites;
    private static readonly Regex TitleSplit;

    private static readonly (string name, Regex rx)[] FilterNames;
    private static readonly Regex FilterWords;
    private static readonly Regex ScreenFilterWords;
    private static readonly Regex FilterOff;
    private static readonly Regex FilterOnWords;
    private static readonly Regex ScreenAskRx;

    private bool sensorsChecking;
    private long spMissAt;
    private bool tempHooked;
    private bool tempReading;
    private bool tempHot;
    private bool tempInGame;
    private int tempOver;
    private int tempUnder;
    private double tempPeakCpu;
    private double tempPeakGpu;

    private nint textTarget;
    private string? textClipBefore;
    private static readonly HashSet<string> Consoles;
    private static readonly Regex TodoAddRx;
    private static readonly Regex TodoAskRx;

    private Voice? voice;
    private bool voiceSetup;
    private bool voiceCalibrating;
    private bool voiceListening;
    private bool musicPaused;
    private bool pauseGame;
    private bool pauseMeeting;
    private bool pauseGameRaw;

    private static readonly HttpClient weatherHttp;
    private static (double, double, DateTime)? sysPos;
    private static bool sysPosOffLogged;
    private System.Threading.Timer? wxTimer;
    private int wxBusy;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool LockSetForegroundWindow(uint code);
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint a, uint b, bool on);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint h);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Guards against overlapping checks: this is async void, so a second call can arrive while a
    /// fetch is still awaiting. The flag is cleared in the finally block, even after a failed
    /// fetch.
    /// </summary>
    private async void CheckAnnounce() {
        if (announceBusy)
            return;
        announceBusy = true;
        try {
            // The site is fetched at most once every 110 seconds. More frequent calls only re-run
            // ShowAnnounce against the items already held.
            if (DateTime.UtcNow - announceFetchedAt >= TimeSpan.FromSeconds(110)) {
                // The timestamp is set before the request, so a failed or timed-out fetch also
                // waits out the full 110 seconds instead of retrying on the next call.
                announceFetchedAt = DateTime.UtcNow;
                try {
                    using HttpRequestMessage req = new(HttpMethod.Get, AnnounceUrl);
                    // Asks intermediate caches not to serve a stale copy, so a newly published or
                    // withdrawn announcement shows up on the next fetch.
                    req.Headers.CacheControl = new() {NoCache = true};
                    using HttpResponseMessage res = await announceHttp.SendAsync(req).ConfigureAwait(true);
                    if (res.IsSuccessStatusCode) {
                        using JsonDocument doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync().ConfigureAwait(true));
                        // Each item is cloned because the JsonDocument is disposed at the end of
                        // this block. Without Clone the stored elements would point into freed
                        // memory. A body with no "items" array counts as "no announcements".
                        announceItems = doc.RootElement.TryGetProperty("items", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array
                            ? arr.EnumerateArray().Select(i => i.Clone()).ToArray()
                            : Array.Empty<JsonElement>();
                    } else if (res.StatusCode == System.Net.HttpStatusCode.NotFound)
                        announceItems = Array.Empty<JsonElement>();
                    // anything else is a miss, not an answer - keep what we had
                } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) { }
            }
            // Runs on every call, fetched or not, so an item whose window opens between fetches,
            // or that was held back while the user was away, still gets its turn.
            ShowAnnounce();
        } finally {
            announceBusy = false;
        }
    }
    /// <summary>
    /// Shows the first announcement this machine hasn't seen that fits it.
    /// Each one goes out at most once - dismissed or not, and however long
    /// it stays on the site.
    /// </summary>
    private void ShowAnnounce() {
        DateTime now = DateTime.UtcNow;
        // FirstOrDefault on an empty or fully filtered list gives a default JsonElement, whose
        // ValueKind is Undefined. The Object check below catches that case.
        JsonElement item = announceItems.FirstOrDefault(i => AnnounceFits(i, now));
        if (item.ValueKind != JsonValueKind.Object)
            return;
        // Nothing is marked seen when the moment is wrong (in a fullscreen app, or idle for more
        // than 3 minutes). The same item is offered again on a later check.
        if (hub.CanShowNow?.Invoke() == false
            || Dock.FullscreenApp
            || Native.IdleTime > TimeSpan.FromMinutes(3)) {
            return;
        }
        string id = Json.Str(item, "id");
        string title = AnnounceText(item, "title");
        // An item with no title in any of the tried languages is skipped without being marked
        // seen.
        if (title.Length == 0)
            return;
        string url = Json.Str(item, "url");
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || u.Scheme != "https")
            url = "";   // an announcement never points Welvavel at anything but https
        // Remember ids rather than only the one announcement that was last
        // shown - a second announcement has to be able to come along behind
        // one already on screen.
        SettingsStore.Update(s => {
            s.AnnounceSeen.Add(id);
            // The list is capped at 100 ids, and the oldest is dropped first. An id that falls off
            // and is still live on the site would pass AnnounceFits again.
            if (s.AnnounceSeen.Count > 100)
                s.AnnounceSeen.RemoveAt(0);
        });
        Log.Write("duyuru", id + " gösterildi");
        Dock.Push("notify", new Note {
            Kind = "announce",
            Source = Json.Str(item, "source"),
            Title = title,
            Body = AnnounceText(item, "body"),
            ActionId = url.Length > 0 ? url : null,
            Button = AnnounceText(item, "button"),
        });
    }
    /// <summary>
    /// Every rule must pass for an item to be shown. An item without an id never passes, because it
    /// could not be recorded as seen and would repeat forever.
    /// </summary>
    private static bool AnnounceFits(JsonElement it, DateTime now) {
        string id = Json.Str(it, "id");
        if (id.Length == 0 || SettingsStore.Current.AnnounceSeen.Contains(id))
            return false;
        // A local-time start ("localFrom"/"naFrom") takes precedence over the absolute "from".
        DateTime? from = LocalFrom(it) ?? AnnounceTime(it, "from");
        // With no "to", the window closes 7 days after the start. For example, from 2 → to 9, in
        // days. With neither from nor to, the item is always in its window.
        DateTime? to = AnnounceTime(it, "to") ?? (from?.AddDays(7));
        // && binds tighter than ||, so this reads as "past the end, or before the start". Either
        // missing bound is simply not checked.
        if (to is not null && now > to || from is not null && now < from)
            return false;
        // A feature someone has switched off hasn't got an announcement about,
        // whether the user switched it themselves or an organization's policy
        // did.
        string feature = Json.Str(it, "feature");
        if (feature is {Length: > 0} && SettingsStore.Current.HiddenItems.Contains(feature))
            return false;
        // Free and Premium get worded differently - bug reports first among
        // them: telling a person with no account "to report a crash, sign in
        // with the account your purchase was made under" isn't help.
        string audience = Json.Str(it, "audience");
        // Any other audience value, including none, reaches everyone.
        if (audience == "free" && Premium.Active || audience == "premium" && !Premium.Active)
            return false;
        // Which edition of Welvavel this is. Store, Steam and site are all the
        // same program, and a message about one of them is often the whole
        // reason it exists - "your update is held up in the Microsoft Store
        // while they take a look": sending that to the Steam copy too would be
        // the announcement crying wolf for a person it isn't about.
        if (it.TryGetProperty("editions", out JsonElement eds) && eds.ValueKind == JsonValueKind.Array) {
            // Exactly one edition name applies to each copy. Steam is checked first, so a Steam
            // build that is also packaged counts as "steam".
            string mine = SteamApi.Build ? "steam" : AppPackage.IsPackaged ? "store" : "site";
            // A list with nothing a Welvavel recognises on it gets no one's
            // attention - it is a mistake to publish one, not a statement that
            // the announcement targets nobody.
            if (!eds.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.String && e.GetString() == mine))
                return false;
        }
        // Below the earliest version the message is about.
        if (Version.TryParse(Json.Str(it, "minVersion"), out Version? min)
            && Version.TryParse(BugReport.Version, out Version? mine2)
            && mine2 < min)
            return false;
        return true;
    }
    /// <summary>
    /// The From an announcement gives in local time: naFrom on a North
    /// American Windows clock when the announcement has one, else localFrom
    /// read as this machine's local time and turned into UTC.
    /// </summary>
    private static DateTime? LocalFrom(JsonElement it) {
        // naFrom is only consulted when localFrom is also present. An item with naFrom alone falls
        // back to "from".
        string local = Json.Str(it, "localFrom");
        if (local.Length == 0)
            return null;
        DateTime? t;
        if (NorthAmerica() && (t = AnnounceTime(it, "naFrom")) is not null)
            return t;
        // AssumeLocal only matters if the string carries no offset. The Kind is reset to
        // Unspecified below, so the conversion reads the wall-clock value as this machine's time
        // zone.
        if (!DateTime.TryParse(local, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out DateTime d))
            return null;
        try {
            // ConvertTimeToUtc throws ArgumentException for a wall-clock time that does not exist
            // locally, such as one inside a daylight-saving gap. The fallback converts with
            // ToUniversalTime instead, which does not throw.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(d, DateTimeKind.Unspecified), TimeZoneInfo.Local);
        } catch (ArgumentException) {
            return d.ToUniversalTime();
        }
    }
    private static readonly HashSet<string> NaZones = new(StringComparer.OrdinalIgnoreCase) {
        "Eastern Standard Time", "Central Standard Time", "Mountain Standard Time",
        "US Mountain Standard Time", "Pacific Standard Time",
        "Mexico Standard Time", "Central Standard Time (Mexico)", "Mountain Standard Time (Mexico)",
        "Pacific Standard Time (Mexico)", "Atlantic Standard Time", "SA Western Standard Time",
        "Newfoundland Standard Time", "Haida Standard Time", "Aleutian Standard Time",
        "Yukon Standard Time", "Tocantins Standard Time", "E. South America Standard Time",
        "Venezuela Standard Time", "SA Western Standard Time", "SA Eastern Standard Time",
    };
    /// <summary>
    /// Is Windows set to one of the time zones that get naFrom?
    /// </summary>
    private static bool NorthAmerica() {
        try {
            // TimeZoneInfo.Local can throw on a misconfigured system. Treating that as "not North
            // America" means localFrom is used instead.
            return NaZones.Contains(TimeZoneInfo.Local.Id);
        } catch { return false; }
    }
    /// <summary>
    /// An offset-carrying timestamp as UTC - the From/To an announcement puts
    /// a window around.
    /// </summary>
    private static DateTime? AnnounceTime(JsonElement it, string name) {
        // A string without an offset is read as UTC. An empty or missing field fails to parse and
        // yields null, which means "no bound".
        if (!DateTimeOffset.TryParse(
            Json.Str(it, name),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out DateTimeOffset t))
            return null;
        return t.UtcDateTime;
    }
    /// <summary>
    /// One of the announcement's messages: a plain string as it is, else the
    /// spoken language, the UI language, then English, then Turkish.
    /// </summary>
    private static string AnnounceText(JsonElement it, string name) {
        if (!it.TryGetProperty(name, out JsonElement el))
            return "";
        if (el.ValueKind == JsonValueKind.String)
            return el.GetString() ?? "";
        // L.Spoken and L.Code may be the same language. A repeated try just finds the same value
        // or the same miss.
        foreach (string lang in new[] {L.Spoken, L.Code, "en", "tr"}) {
            string s = Json.Str(el, lang);
            if (s is {Length: > 0})
                return s;
        }
        return "";
    }
    /// <summary>
    /// An app's icon, read once per path and kept.
    /// </summary>
    private static string IconCached(string path) {
        // Apps.IconOf runs inside the lock, so concurrent first requests for one path load its
        // icon once. Requests for other paths wait behind it. Entries are never evicted.
        lock (mixIcons) {
            if (!mixIcons.TryGetValue(path, out string? icon))
                mixIcons[path] = icon = Apps.IconOf(path, 64);
            return icon;
        }
    }
    /// <summary>
    /// The mixer as the pane shows it - the master level and each app's
    /// session, with its icon when asked for.
    /// </summary>
    private static object MixState(bool icons) {
        (float master, bool muted, List<AudioMixer.App> apps) = AudioMixer.Read();
        // Levels are rounded to three decimals, on the 0–1 scale the mixer reports, to keep the
        // payload small.
        return new {
            volume = Math.Round(master, 3),
            muted,
            apps = apps.Select(a => new {
                key = a.Key, name = a.Name, volume = Math.Round(a.Volume, 3), muted = a.Muted,
                peak = Math.Round(a.Peak, 3), system = a.System,
                icon = icons && a.Path != null ? IconCached(a.Path) : null,
            }),
        };
    }
    /// <summary>
    /// "%45 Discord", "spotify sesi %20", "game sesini 15 yap",
    /// "discord'u sustur", "chrome'un sesini aç".
    ///
    /// By app NAME, which is how people say it.
    ///
    /// Only names on AudioMixer's list, so "%50" in ordinary conversation
    /// never changes anything.
    /// </summary>
    private static readonly Regex MixPctRx = new(@"^(?<app>.+?)\s+(?:ses[ıi]?\s+)?%\s?(?<pct>\d{1,3})$", RegexOptions.IgnoreCase);
    private static readonly Regex MixActRx = new(@"^(?<app>.+?)\s+(?:ses[ıi]?n[ıi]?\s+)?(?<act>yükselt|artır|aç|kapa|sustur|sessize al|unmute|sessize|mute)$", RegexOptions.IgnoreCase);
    private static LocalReply? TryMixer(string raw) {
        // Leading "hey " / "welvavel, " prefixes can repeat and are all removed. Trailing punctuation
        // goes too, and lowercasing uses the invariant culture, which the app names are matched
        // in.
        string s = Regex.Replace(raw.Trim(), @"^(hey |welvavel[, ]+)+", "", RegexOptions.IgnoreCase)
            .Trim().TrimEnd('.', '!', '?').ToLower(TrC);
        // Long input is treated as conversation, not a mixer command, and never reaches the
        // regexes.
        if (s.Length > 60)
            return null;
        Match m = MixPctRx.Match(s);
        // The percentage form is tried first. The action form is only matched when no percentage
        // matched, so "x sesi %20" never falls to an action.
        Match act = m.Success ? Match.Empty : MixActRx.Match(s);
        if (!m.Success && !act.Success)
            return null;
        Match hit = m.Success ? m : act;
        string name = hit.Groups["app"].Value.Trim();
        // "spotify'ın sesini aç": the app's name ends at the apostrophe.
        if (name.Contains('\'')) name = name[..name.IndexOf('\'')];
        // If the bare name is not found, one Turkish case ending is stripped and the lookup
        // retried. For example, "discordun" → "discord", "spotifyı" → "spotify".
        AudioMixer.App? app = AudioMixer.Find(name) ?? AudioMixer.Find(Regex.Replace(name, "(n?[ıiuü]n|y?[ıiuü])$", ""));
        // Unknown names return null so the text can go on to other handlers untouched.
        if (app is null)
            return null;
        string say;
        if (m.Success) {
            // The regex allows up to three digits, so "%250" is possible. It is clamped to 100.
            int p = Math.Clamp(int.Parse(hit.Groups["pct"].Value), 0, 100);
            // At 0% the mute state is left as it is (null). Any higher level also unmutes, so the
            // new level can be heard.
            AudioMixer.Set(app.Key, volume: p / 100f, mute: p <= 0 ? null : false);
            say = L.T($"{app.Name} sesi %{p}.", $"{app.Name} volume: {p}%.");
        } else {
            switch (hit.Groups["act"].Value) {
                case "kapat" or "sustur" or "sessize al" or "mute":
                    AudioMixer.Set(app.Key, mute: true);
                    say = L.T(app.Name + " sessize alındı.", app.Name + " is muted.");
                    break;
                case "unmute":
                    AudioMixer.Set(app.Key, mute: false);
                    say = L.T(app.Name + " sesi açıldı.", app.Name + " is unmuted.");
                    break;
                default: {
                    bool up = hit.Groups["act"].Value is "aç" or "yükselt" or "artır" or "up";
                    // Turning up a muted app only unmutes it, and keeps its old level.
                    if (up && app.Muted) {
                        AudioMixer.Set(app.Key, mute: false);
                        say = L.T(app.Name + " sesi açıldı.", app.Name + " is unmuted.");
                    } else {
                        // 20% steps, landing on a whole five.
                        float next = (float)Math.Clamp(Math.Round((app.Volume + (up ? .2 : -.2)) * 20) / 20, 0, 1);
                        AudioMixer.Set(app.Key, volume: next);
                        say = L.T($"{app.Name} sesi %{next * 100:0}.", $"{app.Name} volume: {next * 100:0}%.");
                    }
                    break;
                }
            }
        }
        Log.Write("ses", app.Name + ": " + hit.Value);
        // A local reply only: the text is spoken or shown, with no sources or actions attached.
        return new LocalReply(say, [], null, null, null, null, null);
    }
    private static string DefaultAudio => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Welvavel");
    /// <summary>
    /// Where takes are filed and played from. The user's own folder when
    /// they've chosen one and it exists, Music\Welvavel otherwise.
    /// </summary>
    private static string AudioDir {
        get {
            string chosen = SettingsStore.Current.AudioFolder;
            // A chosen folder that has been deleted or unplugged silently falls back to
            // Music\Welvavel. The setting itself is kept, so the folder is used again once it is back.
            return chosen is {Length: > 0} && Directory.Exists(chosen) ? chosen : DefaultAudio;
        }
    }
    /// <summary>
    /// Where the settings pane's audio recorder stands.
    /// </summary>
    private object ArecState() => new {
        has = arec is not null,
        paused = arec?.Paused ?? false,
        elapsed = (long)(arec?.Elapsed.TotalMilliseconds ?? 0),
        encoding = arecEncoding,
        kind = arecType,
        file = arec?.MicName,
        // The format being recorded.
        bits = arec?.Bits ?? 0,
        rate = arec?.Rate ?? 0,
        channels = arec?.Channels ?? 0,
        float32 = arec?.Float ?? false,
    };
    /// <summary>
    /// The settings pane's recording side - the microphones to choose from,
    /// the chosen one and type, the folder and the latest takes.
    /// </summary>
    private object ArecOptions() {
        var s = SettingsStore.Current;
        // The microphone list is read on every call, so a device plugged in since the last call
        // shows up.
        var mics = AudioRecorder.Mics();
        return new {
            mics = mics.Select(m => new { id = m.Id, name = m.Name, bits = m.Bits, rate = m.Rate,
                ch = m.Channels, float32 = m.Float, def = m.Default, mp3 = AudioRecorder.Mp3Rate(m.Rate) }),
            mic = mics.Any(m => m.Id == s.AudioRecMic) ? s.AudioRecMic : "",
            type = s.AudioRecType == "mp3" ? "mp3" : "wav",
            folder = AudioDir, state = ArecState(),
            // The takes already on disk, newest first.
            takes = AudioFiles().Take(5).Select(f => new {
                path = f.FullName, name = f.Name, size = f.Length,
                at = new DateTimeOffset(f.LastWriteTime).ToUnixTimeMilliseconds(),
                ms = AudioMs(f.FullName)
            }).ToList(),
        };
    }
    /// <summary>
    /// The sound folder's audio files - mp3 and wav only, since those are what
    /// Welvavel makes and is what these are for.
    /// </summary>
    private static IEnumerable<FileInfo> AudioFiles() => Directory.Exists(AudioDir)
        ? new DirectoryInfo(AudioDir).EnumerateFiles().Where(f => f.Extension.ToLowerInvariant() is ".wav" or ".mp3")
            .OrderByDescending(f => f.LastWriteTime)
        : [];
    /// <summary>
    /// Only fields present in the request change. A type other than wav or mp3 is ignored, not
    /// stored. The answer is the full refreshed options, so the pane can redraw from it.
    /// </summary>
    private object ArecSet(JsonElement a) {
        SettingsStore.Update(s => {
            if (Json.Has(a, "micId")) s.AudioRecMic = Json.Str(a, "micId");
            if (Json.Has(a, "type") && Json.Str(a, "type") is "wav" or "mp3") s.AudioRecType = Json.Str(a, "type");
        });
        return ArecOptions();
    }
}
