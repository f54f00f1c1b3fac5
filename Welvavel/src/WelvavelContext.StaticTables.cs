/*
 * Builds, once per process, the static tables that command handling relies on: keyword and phrase
 * regular expressions, extension and name sets, lookup dictionaries, cultures and HTTP clients.
 * Most patterns cover several languages at once, including Turkish, English, German, French,
 * Spanish, Portuguese, Dutch, Russian, Japanese, Korean and Chinese. C# runs the static
 * constructor before the first use of any static member, so every field assigned here is ready
 * before any handler reads it. The only outside input is one environment variable; nothing here
 * touches files or the network.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Velopack;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Sensors;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Management.Deployment;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Media.SpeechRecognition;
using Windows.System;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinformsKlavye = System.Windows.Forms.Keys;

namespace Welvavel;

sealed partial class WelvavelContext : ApplicationContext
{
    /// <summary>
    /// Runs exactly once. Any exception thrown below, such as an invalid pattern, becomes a
    /// TypeInitializationException and leaves every static member of the type unusable for the rest
    /// of the process.
    /// </summary>
    static WelvavelContext() {
        // The property pattern fails for null as well as for an empty string. An unset variable
        // and an empty one therefore both fall back to the built-in address.
        var env = Environment.GetEnvironmentVariable("WELVAVEL_ANNOUNCE_URL");
        AnnounceUrl = env is { Length: > 0 } ? env : "https://companion.example/announce.json";
        // This client is shared by all announcement fetches. HttpClient cancels any request that
        // runs past 20 seconds and surfaces it as a TaskCanceledException.
        announceHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        // These are Windows time zone identifiers, the form TimeZoneInfo.Id takes on Windows. The
        // comparer ignores case, so "pacific standard time" is also found.
        NaZones = new(StringComparer.OrdinalIgnoreCase) {
            "Eastern Standard Time", "US Eastern Standard Time",
            "Central Standard Time", "Canada Central Standard Time",
            "Mountain Standard Time", "US Mountain Standard Time",
            "Pacific Standard Time",
            "Alaskan Standard Time", "Aleutian Standard Time",
            "Hawaiian Standard Time",
            "Atlantic Standard Time", "Newfoundland Standard Time",
            "Yukon Standard Time",
        };

        mixIcons = new();
        // Sets one app's volume to a number. The Turkish branch takes the app lazily before
        // ses/sesi/sesini/seslerini, accepts % before or after the digits, and allows a dative
        // ending and a closing verb. For example, "müzik sesini %30 yap" gives app "müzik" and pct
        // "30". The English branch turns "set game's volume to 40" into app "game" and pct "40".
        // pct allows up to three digits, so 150 still matches.
        MixPctRx = new Regex(
            "^(?<app>.+?)\\s+ses(?:lerini|ini|i)\\s+(?:%\\s*(?<pct>\\d{1,3})|(?<pct>\\d{1,3})\\s*%?)(?:'?(?:e|a|ye|ya))?(?:\\s+(?:yap|ayarla|indir|düşür|çıkar|getir|olsun))?$|^(?:set\\s+)?(?<app>.+?)(?:'s)?\\s+volume\\s+(?:to\\s+)?(?<pct>\\d{1,3})\\s*%?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // Handles volume actions that carry no number. Group names repeat across the five
        // branches, which .NET allows, so callers read app and act whichever branch matched. act
        // holds the verb exactly as written. In "turn up music", the fourth branch fails because
        // "music" is not up or down, and the fifth gives act "up" and app "music".
        MixActRx = new Regex(
            "^(?<app>.+?)\\s+ses(?:lerini|ini|i)\\s+(?<act>kıs|azalt|düşür|aç|yükselt|artır|kapat|sustur|sessize al)$|^(?<app>.+?)\\s+(?<act>sustur|sessize al)$|^(?<act>mute|unmute)\\s+(?<app>.+)$|^turn\\s+(?<app>.+?)\\s+(?<act>up|down)$|^turn\\s+(?<act>up|down)\\s+(?<app>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // RegexOptions.Compiled makes construction slower, and that cost is paid here once, in
        // exchange for faster matching later. The Japanese, Korean and Chinese terms sit outside
        // the \b group, so they match inside unspaced text.
        BenchWords = new Regex(
            "\\b(benchmark\\w*|performans\\s+(kayd\\w*|test\\w*|ölç\\w*)|fps\\s+(kayd\\w*|test\\w*|ölç\\w*)|performance\\s+(recording|record|test|capture|log)|fps\\s+(recording|test|log)|leistungs(aufzeichnung|test|messung)\\w*|enregistrement\\s+des\\s+performances|grabaci[oó]n\\s+de\\s+rendimiento|grava[cç][aã]o\\s+de\\s+desempenho|prestatie(meting|opname)\\w*|запись\\s+производительности|замер\\s+fps)\\b|ベンチマーク|벤치마크|基准测试|性能记录",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Stop verbs in several languages. A sentence may match both this and BenchStartWords, so
        // testing one alone does not decide the intent.
        BenchStopWords = new Regex(
            "\\b(durdur\\w*|bitir\\w*|kapat\\w*|stop\\w*|end|finish\\w*|beende\\w*|arr[eê]te\\w*|det[eé]n\\w*|para|pare|termin\\w*|beëindig\\w*|останови\\w*|стоп|заверши\\w*)\\b|停止|中止|止め|중지|멈춰|结束",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Short entries such as al, yap and run are bounded by \b, so they count only as whole
        // words. In "almak", "al" is followed by a word character, so it does not match.
        BenchStartWords = new Regex(
            "\\b(başlat\\w*|başla\\w*|al|yap|kaydet|ölç|start\\w*|begin|run|record|lance\\w*|démarre\\w*|inicia\\w*|comienza|começa|inicie|beginne|запусти\\w*|начни\\w*|включи\\w*)\\b|開始|始め|시작|开始|开启",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Initial and maximum count are both 1, so only one holder proceeds at a time. Unlike
        // lock, it also offers WaitAsync, which lets waiters yield instead of blocking a thread.
        ffmpegSetup = new SemaphoreSlim(1, 1);

        // BuildUnits runs partway through this constructor. Any static field it reads that is
        // assigned below this line still holds its default value, null for references, while it
        // runs.
        Units = BuildUnits();
        // Suffixes are ordered from three letters down to one. A first-match scan therefore strips
        // the longest ending: for "dolardan" it reaches "dan" before "a".
        UnitSuffixes = new[] { "nin", "nun", "dan", "den", "tan", "ten", "dir", "tir", "dur", "tur", "yi", "yu", "ya", "ye", "ni", "nu", "in", "un", "na", "ne", "si", "su", "i", "u", "a", "e" };
        // The Turkish words here are spelled without diacritics (kac, cevir, donustur), and no
        // IgnoreCase flag is set. Input must already be lower-case and folded to ASCII to match. n
        // is an optional number with separators and a scale word, a is the source, b the target,
        // and ab the combined text. For example, "100 dolar kac tl" gives n 100, a "dolar", b
        // "tl", and "convert 100 usd to eur" gives n 100, a "usd", b "eur".
        ConvertRx = new[] {
            new Regex("^(?:(?:bugun|bugunku|su an|simdi|guncel|anlik)\\s+)?(?:(?<n>-?\\d+(?:[.,]\\d+)*(?:\\s*(?:bin|milyon|milyar|thousand|million|billion))?)\\s*)?(?<a>[^\\d\\s].*?)\\s+(?:kac|ne kadar|kaca)(?:\\s+(?<b>.+))?$"),
            new Regex("^(?:(?<n>-?\\d+(?:[.,]\\d+)*(?:\\s*(?:bin|milyon|milyar|thousand|million|billion))?)\\s*)?(?<ab>[^\\d\\s].*?)\\s+(?:cevir|donustur|hesapla|cevirir misin|cevirsene|cevirebilir misin)$"),
            new Regex("^(?:(?:convert|how much is|how much are|what is|what's|whats|cevir)\\s+)?(?:(?<n>-?\\d+(?:[.,]\\d+)*(?:\\s*(?:bin|milyon|milyar|thousand|million|billion))?)\\s*)?(?<a>[^\\d\\s].*?)\\s*(?:=|->|→|\\s(?:to|in|into)\\s)\\s*(?<b>[^\\d\\s].*?)$"),
            new Regex("^how many (?<b>.+?) (?:is|are|in|make|equals?|per) (?:(?<n>-?\\d+(?:[.,]\\d+)*(?:\\s*(?:bin|milyon|milyar|thousand|million|billion))?)\\s*)?(?<a>[^\\d].*?)$"),
            new Regex("^(?:(?:bugun|bugunku|guncel|anlik|su an|simdi)\\s+)?(?<a>[^\\d\\s].*?)\\s+(?:kuru|kurlari|fiyati|fiyatlari|fiyat|price|rate|exchange rate)(?:\\s+(?:kac|ne kadar|nedir|ne|today|now|bugun|simdi))?$"),
            new Regex("^(?:what(?:'s| is) the |whats the )?(?:price|rate) of (?<a>.+?)(?: today| now)?$"),
        };

        // Plain lower-case identifiers. Every Gifts id and every CostumeAchv key below also
        // appears in this list.
        Costumes = new[] {
            "christmas", "halloween", "pumpkin", "jack", "winter", "spring", "summer", "autumn",
            "glasses", "bow", "headphones", "crown", "halo", "gamer", "biker", "suit", "casual",
            "leather", "chef", "cowboy", "pirate", "detective", "graduate", "cat", "blackcat",
            "whitecat", "dog", "rabbit", "lamb", "goat", "penguin", "panda", "whale", "alien",
            "racer", "doctor", "lawyer", "waiter", "whitehat", "blackhat", "singer", "dj", "speech",
            "megaphone", "announcer", "sweatband", "hachimaki", "hardhat", "beret", "pilot",
            "paperclip", "eyeshade", "tophat", "disco", "safari", "flowers", "medal", "rooster",
            "nightcap", "clown", "heartband",
        };
        // Each tuple holds a costume id, an integer, and Turkish and English labels. The integers
        // ascend in list order.
        Gifts = new[] {
            ("glasses", 5, "Gözlük", "Glasses"),
            ("bow", 10, "Fiyonk", "Bow"),
            ("headphones", 20, "Kulaklık", "Headphones"),
            ("crown", 50, "Taç", "Crown"),
            ("halo", 100, "Hale", "Halo"),
        };

        // The tr-TR culture lower-cases "I" to dotless "ı" and upper-cases "i" to "İ", which
        // differs from the invariant culture. This is a separate instance from TrFin and TrC
        // below, which are built from the same name.
        Tr = new CultureInfo("tr-TR");

        // Exact command identifiers, written in camelCase.
        PremiumCommands = new() {
            "mailRefresh", "mailReadAll", "mailOpen", "mailReply", "mailSend", "mailDelete", "mailAi",
            "mailMark", "mailStar", "mailLogin", "mailAddImap", "mailDetect", "mailWatch",
            "calendarAdd", "calendarRefresh", "calendarWatch", "morningNow", "screenshot", "recStart",
            "arecStart", "pickColor", "readQr", "qrMake", "qrCopy", "qrSave", "findFont", "gitAdd",
            "gitSelect", "gitDiff", "gitCommit", "gitPush", "gitPull", "gitSwitch", "gitBranchNew",
            "gitDiscard", "gitFetch", "finConnect", "finPortfolio", "statsGet", "statsClear",
            "voiceListen", "voiceCalibrate", "voiceCalibPrepare", "folderColor", "handoff",
        };
        // A span of five minutes.
        IdleForUpdate = TimeSpan.FromMinutes(5);

        // Matches [[name]] or [[name|args]] together with any whitespace after it. Names may
        // contain only ASCII and Turkish letters, and the lazy argument part cannot cross a
        // newline. Removing matches from "Tamam [[timer|5m]] bitti" leaves "Tamam bitti".
        ActionTags = new Regex("\\[\\[[a-zA-ZçğıöşüÇĞİÖŞÜ]+(\\|[^\\n]*?)?\\]\\]\\s*");

        TopicScreen = Topic("ekran s[üu]re|bilgisayar(da|[ıi]n ba[şs][ıi]nda)\\b.*(ne kadar|ka[çc] saat)|ne kadar (zaman|s[üu]re)|ka[çc] saat|ka[çc] dakika|en [çc]ok (hangi|ne|neyi) (uygulama|program|kulland)|odak tur|oyna(d[ıi]|m[ıi][şs]|y[ıi]p)|kulland[ıi]m|screen ?time|how (long|much time|many hours|many minutes)|hours? (did|have) i|most used app|\\bplayed\\b|bildschirmzeit|wie lange|stunden|gespielt|temps d'[ée]cran|combien d'heures|jou[ée]\\b|tiempo (de|en) pantalla|cu[áa]ntas horas|jugad[oa]|jugu[ée]|tempo de (tela|ecr[ãa])|quantas horas|joguei|jogad[oa]|schermtijd|hoeveel uur|gespeeld|экранн\\w* врем|сколько часов|играл|スクリーンタイム|画面時間|何時間|プレイ|遊んだ|화면 ?시간|스크린 ?타임|몇 시간|플레이|屏幕时间|使用时[间長]|几个小时|多少小时|多久|玩了");
        // Short tokens are word-bounded. \beth\b does not fire inside "method", because "m" before
        // "eth" leaves no boundary.
        TopicHoldings = Topic("alt[ıi]n|[çc]eyrek|varl[ıi]k|hisse|kripto|d[öo]viz|portf[öo]y|bitcoin|\\bbtc\\b|ethereum|\\beth\\b|\\bgold|\\bassets?\\b|holdings?|\\bstocks?\\b|crypto|portfolio|net worth|verm[öo]gen|aktien?\\b|krypto|patrimoine|\\bactifs?\\b|\\boro\\b|activos|cripto|\\bouro\\b|ativos|\\bgoud\\b|aandelen|золот|актив|акци|крипт|資産|株式|仮想通貨|자산|주식|골드|코인|黄金|资产|股票|加密");
        TopicTodo = Topic("yap[ıi]lacak|g[öo]rev(ler|im)|i[şs]lerim|ne yapacakt[ıi]m|ne yapmam (laz[ıi]m|gerek)|to-?do|\\btasks?\\b|aufgabe|erledigen|t[âa]ches?\\b|[àa] faire|tareas?\\b|pendientes|tarefas?\\b|\\btaken\\b|te doen|задач|дела\\b|やること|タスク|할 ?일|待办|任务");
        // The Turkish form needs a suffix (notum, notu), so English "not" alone does not hit.
        // English "note" and "notes" are covered by \bnotes?\b.
        TopicNotes = Topic("notlar|\\bnot(um|umu|umda|u)\\b|\\bnotes?\\b|notiz|\\bnotas?\\b|notities?|заметк|メモ|메모|笔记|便签");
        TopicRemind = Topic("hat[ıi]rlat|alarm|zamanlay[ıi]c[ıi]|remind|\\btimers?\\b|erinner|rappel|recordatorio|lembrete|herinner|напомин|таймер|リマインド|タイマー|알림|리마인더|타이머|提醒|计时");
        TopicRoutine = Topic("rutin|routine|rotina|рутин|ルーティン|루틴|例程");
        TopicGames = Topic("oyun|oyna(d[ıi]|m[ıi][şs]|y[ıi]p|r)|\\bgames?\\b|\\bplay(ed|ing)?\\b|spiel|\\bjeux?\\b|jou[ée]\\b|juegos?\\b|jugad[oa]|jogos?\\b|joguei|\\bspel(len)?\\b|gespeeld|\\bигр|играл|ゲーム|プレイ|게임|플레이|游戏|玩了|steam|epic games");
        TopicAchv = Topic("ba[şs]ar[ıi]m|rozet|achievement|badge|erfolg|succ[èe]s|logros?\\b|conquista|prestatie|достижен|実績|업적|成就");
        TopicCaptures = Topic("ekran g[öo]r[üu]nt[üu]|kay[ıi]tlar[ıi]m|kli[pb]|video(lar)?[ıi]m|screenshot|recordings?\\b|\\bclips?\\b|aufnahme|captures?\\b|capturas?\\b|grava[çc]|opname|скриншот|запис|клип|スクショ|スクリーンショット|録画|クリップ|스크린샷|녹화|클립|截图|录屏|录像|剪辑");
        TopicSystem = Topic("sistem [öo]zellik|donan[ıi]m|i[şs]lemci|ekran kart|\\bram\\b|bellek|\\bdisk|s[ıi]cakl[ıi]k|\\bcpu|\\bgpu|\\bspecs?\\b|hardware|processor|graphics card|memory|temperature|prozessor|grafikkarte|arbeitsspeicher|processeur|carte graphique|procesador|tarjeta gr[áa]fica|processador|placa de v[íi]deo|videokaart|geheugen|процессор|видеокарт|оперативн|температур|プロセッサ|グラフィック|メモリ|温度|프로세서|그래픽|메모리|온도|处理器|显卡|内存");
        // Overlaps TopicGames through "oyun modu" and "game mode", so a settings question about
        // game mode raises both topics.
        TopicSettings = Topic("ayar|\\bdil(in|ini|i|ler|ini)?\\b|tema|g[öo]r[üu]n[üu]m|kost[üu]m|ki[şs]ilik|konu[şs]ma tarz|\\bses(i|ini|in|ler|leri|lerini|lerin)?\\b|rahats[ıi]z etme|bildirim|boyut|oyun modu|mola|takma ad|hitap|setting|language|theme|\\blook\\b|costume|outfit|personality|sound|volume|notification|zoom|nickname|do not disturb|game mode|einstellung|sprache|kost[üu]m|lautst|param[èe]tre|langue|ajuste|configuraci|idioma|disfraz|configura[çc]|fantasia|instelling|\\btaal\\b|настройк|язык|костюм|звук|設定|言語|衣装|音量|설정|언어|의상|소리|设置|语言|服装|声音");
        TopicSpeed = Topic("internet h[ıi]z|h[ıi]z testi|ba[ğg]lant[ıi] h[ıi]z|\\bping\\b|indirme h[ıi]z|y[üu]kleme h[ıi]z|speed ?test|internet speed|connection speed|download speed|upload speed|bandwidth|\\bmbps\\b|geschwindigkeit|d[ée]bit|velocidad|velocidade|snelheid|скорост|速度|속도|网速|测速");
        TopicMoney = Topic("harca|gelir|gider|b[üu]t[çc]e|\\bparam|paray[ıi]|paran[ıi]n|ka[çc] para|finans|maa[şs]|bor[çc]|birikim|tasarruf|hedef|kredi kart|hesab|fatura|kira|abonelik|masraf|spend|budget|money|income|expense|saving|debt|financ|salary|\\bbills?\\b|\\brent\\b|subscription|ausgab|einnahm|\\bgeld|finanz|d[ée]pens|revenu|argent|gastos?\\b|ingreso|dinero|presupuesto|despesa|receita|dinheiro|or[çc]amento|uitgave|inkomen|расход|доход|деньг|бюджет|支出|収入|お金|予算|지출|수입|예산|花费|收入|预算");

        // Written in ASCII: "ac" has no ç.
        OnOff = new[] { "ac", "kapat" };
        // Maps two-letter codes to each language's own name. The eleven codes match those in
        // LangWords, in the same order.
        LangNative = new() {
            ["tr"] = "Türkçe", ["en"] = "English", ["de"] = "Deutsch", ["fr"] = "Français",
            ["es"] = "Español", ["pt"] = "Português", ["nl"] = "Nederlands", ["ru"] = "Русский",
            ["ja"] = "日本語", ["ko"] = "한국어", ["zh"] = "中文",
        };
        // Maps a costume id to an achievement id. Each key is also in Costumes, while some
        // costumes, such as heartband, have no entry.
        CostumeAchv = new() {
            ["speech"] = "hello", ["megaphone"] = "chatty", ["announcer"] = "voice",
            ["sweatband"] = "focus1", ["hachimaki"] = "focus10", ["hardhat"] = "todo10",
            ["beret"] = "note", ["pilot"] = "routine", ["paperclip"] = "clip50",
            ["eyeshade"] = "finance", ["tophat"] = "costume", ["disco"] = "dance",
            ["safari"] = "explorer", ["flowers"] = "week", ["medal"] = "month",
            ["rooster"] = "early", ["nightcap"] = "night", ["clown"] = "tickle",
        };
        // Each pattern names one language in many languages. The tuples keep a fixed order, so a
        // first-hit scan is deterministic. A sentence such as "ingilizceden almancaya" matches
        // both "en" and "de".
        LangWords = new[] {
            ("tr", "t[üu]rk[çc]e|turkish|t[üu]rkisch|\\bturc\\b|turco|\\bturks\\b|турецк|トルコ語|터키어|土耳其"),
            ("en", "[ıi]ngilizce|english|englisch|anglais|ingl[ée]s|\\bengels\\b|английск|英語|영어|英语|英文"),
            ("de", "almanca|german|deutsch|allemand|alem[áa]n|alem[ãa]o|\\bduits\\b|немецк|ドイツ語|독일어|德语|德文"),
            ("fr", "frans[ıi]zca|french|franz[öo]sisch|fran[çc]ais|franc[ée]s|\\bfrans\\b|французск|フランス語|프랑스어|法语|法文"),
            ("es", "[ıi]spanyolca|spanish|spanisch|espagnol|espa[ñn]ol|espanhol|\\bspaans\\b|испанск|スペイン語|스페인어|西班牙"),
            ("pt", "portekizce|portuguese|portugiesisch|portugais|portugu[ée]s|portugees|португальск|ポルトガル語|포르투갈어|葡萄牙"),
            ("nl", "felemenk[çc]e|hollandaca|dutch|niederl[äa]ndisch|n[ée]erlandais|neerland[ée]s|holand[ée]s|nederlands|нидерландск|голландск|オランダ語|네덜란드어|荷兰"),
            ("ru", "rus[çc]a|russian|russisch|\\brusse\\b|\\bruso\\b|\\brusso\\b|русск|ロシア語|러시아어|俄语|俄文"),
            ("ja", "japonca|japanese|japanisch|japonais|japon[ée]s|\\bjapans\\b|японск|日本語|일본어|日语|日文"),
            ("ko", "korece|korean|koreanisch|cor[ée]en|coreano|koreaans|корейск|韓国語|한국어|韩语|韩文"),
            ("zh", "[çc]ince|chinese|chinesisch|chinois|\\bchino\\b|chin[êe]s|chinees|китайск|中国語|중국어|中文|汉语"),
        };

        // Anchored at both ends, so the whole input must be the command. "tidy up downloads
        // folder" matches, but "please tidy up downloads" does not.
        TidyRx = new Regex(
            "^(?:(?:indirilenler|indirmeler|indirdiklerim)(?:i|imi)?\\s+(?:klasörünü\\s+|klasörümü\\s+)?(?:toparla|temizle|düzenle|topla|derle)|(?:clean\\s*up|tidy(?:\\s+up)?|organi[sz]e)\\s+(?:my\\s+)?downloads(?:\\s+folder)?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Lower-case and without the dot. Unlike the sets below, these arrays carry no comparer of
        // their own.
        ConvImages = new[] { "png", "jpg", "jpeg", "webp", "bmp", "gif", "tif", "tiff", "ico" };
        ConvVideos = new[] { "mp4", "m4v", "mov", "mkv", "avi", "wmv", "3gp" };
        ConvDocs = new[] { "pdf", "txt", "md", "markdown", "html", "htm", "docx" };
        convCanvas = new();
        // The JsonDocument is never disposed. That keeps this JsonElement valid, since an element
        // stops working once its document is disposed. The result stands in as an empty options
        // object.
        NoOpts = JsonDocument.Parse("{}").RootElement;

        // OrdinalIgnoreCase makes "MP3" match "mp3". Entries have no leading dot, so an extension
        // taken from Path.GetExtension must have its "." removed first.
        AudioExt = new(StringComparer.OrdinalIgnoreCase) { "mp3", "wav", "flac", "m4a", "ogg", "aac", "wma", "opus" };
        DocExt = new(StringComparer.OrdinalIgnoreCase) { "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "md", "rtf", "odt", "ods", "odp", "csv", "epub" };
        ArchiveExt = new(StringComparer.OrdinalIgnoreCase) { "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "iso" };
        AppExt = new(StringComparer.OrdinalIgnoreCase) { "exe", "msi", "msix", "appx", "bat", "cmd", "ps1" };
        LinkExt = new(StringComparer.OrdinalIgnoreCase) { "lnk", "url" };

        // Each value is width, height, a Turkish label and an English label. "phone" is portrait
        // (320 wide, 568 tall), and the other three are landscape.
        ResizePresets = new() {
            ["small"] = (854, 480, "Küçük", "Small"),
            ["medium"] = (1366, 768, "Orta", "Medium"),
            ["large"] = (1920, 1080, "Büyük", "Large"),
            ["phone"] = (320, 568, "Telefon", "Phone"),
        };

        TrFin = new CultureInfo("tr-TR");
        // The lookbehind stops a match from starting inside a word or number. "1.250,50 tl" yields
        // n "1.250,50" and cur "tl", and "5k tl" yields n "5", mult "k" and cur "tl". Without
        // IgnoreCase, "250 TL" still matches n "250", but cur stays empty.
        AmountRx = new Regex(
            "(?<![\\w.,])(?<n>\\d{1,3}(?:[.,]\\d{3})+(?:[.,]\\d{1,2})?|\\d+(?:[.,]\\d{1,2})?)\\s*(?<mult>bin|milyon|k|m)?(?![\\w])\\s*(?<cur>tl|try|lira|₺|\\$|usd|dolar|€|eur|euro|avro|£|gbp|sterlin)?(?![\\w])",
            RegexOptions.Compiled);
        // Matches a currency symbol followed by a number. [\d.,]* is greedy, so "$5." captures
        // "5." including the final period.
        PreCurRx = new Regex("[$€£₺]\\s*(?<n>\\d[\\d.,]*)", RegexOptions.Compiled);

        // Every overlay item id, in display-list form.
        OverlayAll = new[] { "fps", "fpsStats", "frametime", "cpu", "cpuTemp", "gpu", "gpuTemp", "ram", "clock" };

        // Matches a trailing run of commas, semicolons, colons, hyphens or dashes. For "bekle,;"
        // it matches ",;".
        SoftEnd = new Regex("[,;:\\-–—]+$");
        PronounI = new Regex("^I(?:'|’|$)");
        // Terminal punctuation, including the ellipsis and full-width CJK marks, may be followed
        // by closing quotes or brackets. A text ending in ok." still counts as ended.
        SentenceEnd = new Regex("[.!?…。！？]['\"”’»)\\]]*$");

        TrC = new CultureInfo("tr-TR");

        // Keys are lower-case and contain no spaces, and several aliases share one address. The
        // first two keys take their value from OwnSite.
        Sites = new() {
            ["heydave"] = OwnSite,
            ["heydaveapp"] = OwnSite,
            ["youtube"] = "https://www.youtube.com",
            ["google"] = "https://www.google.com",
            ["gmail"] = "https://mail.google.com",
            ["twitter"] = "https://x.com",
            ["x"] = "https://x.com",
            ["instagram"] = "https://www.instagram.com",
            ["facebook"] = "https://www.facebook.com",
            ["reddit"] = "https://www.reddit.com",
            ["github"] = "https://github.com",
            ["netflix"] = "https://www.netflix.com",
            ["twitch"] = "https://www.twitch.tv",
            ["chatgpt"] = "https://chatgpt.com",
            ["claude"] = "https://claude.ai",
            ["gemini"] = "https://gemini.google.com",
            ["whatsapp"] = "https://web.whatsapp.com",
            ["linkedin"] = "https://www.linkedin.com",
            ["translate"] = "https://translate.google.com",
            ["googletranslate"] = "https://translate.google.com",
            ["çeviri"] = "https://translate.google.com",
            ["haritalar"] = "https://maps.google.com",
            ["maps"] = "https://maps.google.com",
            ["googlemaps"] = "https://maps.google.com",
            ["drive"] = "https://drive.google.com",
            ["takvim"] = "https://calendar.google.com",
            ["googlecalendar"] = "https://calendar.google.com",
            ["discord"] = "https://discord.com/app",
            ["spotify"] = "https://open.spotify.com",
            ["steam"] = "https://store.steampowered.com",
        };
        // Every entry is also a key in Sites.
        AppFirst = new() { "discord", "spotify", "steam", "whatsapp", "chatgpt", "claude", "netflix" };

        // HttpClient.Timeout cannot change after a client sends its first request, so each timeout
        // needs its own client. This one cancels after 10 seconds.
        musicHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // The numeric form allows wording such as "son 30 saniyeyi kaydet": \d* takes "30",
        // "saniye" matches, and \w* takes "yi".
        ClipWords = new Regex(
            "\\b(klip\\s+(al|kaydet|[çc]ek|yap)|klib(i|ini)\\s+(al|kaydet|[çc]ek)|bunu\\s+klip|son\\s+\\d*\\s*(saniye|dakika)\\w*\\s+kaydet|clip\\s+(that|it|this)|save\\s+(a\\s+|the\\s+|that\\s+)?(clip|replay)|clip\\s+speichern|clip\\s+das|clippe|enregistre\\s+(le|un|ce)\\s+clip|guarda\\s+(el|un|ese)\\s+clip|salva\\s+(o|um|esse)\\s+clip|clip\\s+opslaan|sla\\s+(de|die|een|deze)\\s+clip\\s+op|сохрани\\s+клип|запиши\\s+клип)\\b|クリップ(を)?(保存|撮って|して)|클립\\s*(저장|따|남겨)|(保存|剪)(一下)?(片段|剪辑)|剪辑(一下|这个)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Process names without ".exe", compared case-insensitively.
        VideoPlayers = new(StringComparer.OrdinalIgnoreCase) {
            "vlc", "mpc-hc", "mpc-hc64", "mpc-be", "mpc-be64", "potplayer", "potplayer64",
            "potplayermini", "potplayermini64", "mpv", "wmplayer", "Video.UI", "Microsoft.Media.Player",
            "Stremio", "kmplayer", "KMPlayer64X", "GOM", "smplayer", "kodi", "Plex", "Plex HTPC",
        };
        // Includes the Windows host processes ApplicationFrameHost and WWAHost. Packaged apps show
        // up under these names rather than their own.
        Browsers = new(StringComparer.OrdinalIgnoreCase) {
            "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "arc", "zen",
            "librewolf", "waterfox", "floorp", "browser", "chromium", "thorium", "yandex",
            "ApplicationFrameHost", "WWAHost",
        };
        // Display names in several scripts. Wherever one entry contains another, the longer entry
        // is listed first, so a first-hit substring scan picks the more specific name.
        VideoSites = new[] {
            "YouTube", "Netflix", "Twitch", "Prime Video", "Disney+", "HBO Max", "Max", "Hulu",
            "Crunchyroll", "Kick", "Vimeo", "Dailymotion", "Apple TV+", "Apple TV", "MUBI",
            "Paramount+", "Peacock", "Tubi", "Pluto TV", "Rakuten Viki", "Jellyfin", "BluTV", "Exxen",
            "puhutv", "GAİN", "TOD", "tabii", "TV+", "Videoland", "NPO Start", "ARD Mediathek",
            "ZDFmediathek", "Joyn", "RTL+", "Canal+", "france.tv", "Movistar Plus+", "Atresplayer",
            "RTVE Play", "Globoplay", "Кинопоиск", "Okko", "Иви", "VK Видео", "VK Video", "RUTUBE",
            "ABEMA", "TVer", "U-NEXT", "ニコニコ動画", "TVING", "Wavve", "Coupang Play", "bilibili",
            "哔哩哔哩", "爱奇艺", "腾讯视频", "优酷",
        };
        // Separators need spaces around them, so a hyphen inside a word is not split. "Song -
        // Channel | Site" splits into three parts, and "a_b" splits at the underscore.
        TitleSplit = new Regex("\\s+[-–—|•·]\\s+|:\\s+|_(?=\\S)");

        // Maps filter ids to patterns, tested in list order. These patterns are not compiled,
        // unlike the generic filter words below.
        FilterNames = new[] {
            ("crt", new Regex("\\bcrt\\b|tüplü\\s*(tv|televizyon|ekran)|retro\\s*(tv|ekran|televizyon)|tube\\s*tv|röhren|tube\\s*cathodique|电视|ブラウン管|브라운관|кинескоп|ЭЛТ", RegexOptions.IgnoreCase)),
            ("bw", new Regex("siyah\\s*-?\\s*beyaz|black\\s*(and|&|-)\\s*white|grayscale|greyscale|\\bb\\s*&\\s*w\\b|schwarz\\s*-?\\s*wei(ß|ss)|noir\\s*(et|&)\\s*blanc|blanco\\s*y\\s*negro|preto\\s*e\\s*branco|zwart\\s*-?\\s*wit|ч[её]рно\\s*-?\\s*бел|白黒|모노크롬|흑백|黑白", RegexOptions.IgnoreCase)),
            ("sepia", new Regex("sep(y|i)a|eski\\s*fotoğraf|old\\s*photo|сепия|セピア|세피아|棕褐", RegexOptions.IgnoreCase)),
            ("grain", new Regex("film\\s*gren\\w*|\\bgren\\b|film\\s*grain|filmkorn|grain\\s*(de\\s*)?film|grano\\s*de\\s*película|granulação|filmkorrel|зерно|フィルムグレイン|필름\\s*그레인|胶片颗粒", RegexOptions.IgnoreCase)),
            ("vhs", new Regex("\\bvhs\\b|video\\s*kaset", RegexOptions.IgnoreCase)),
            ("handheld", new Regex("retro\\s*konsol|game\\s*-?\\s*boy|retro\\s*handheld|ゲームボーイ|게임보이", RegexOptions.IgnoreCase)),
            ("pixel", new Regex("piksel\\w*|pixel\\w*|pixél\\w*|8\\s*-?\\s*bit|пиксел\\w*|ピクセル|픽셀|像素", RegexOptions.IgnoreCase)),
            ("night", new Regex("gece\\s*görüş\\w*|night\\s*vision|nachtsicht|vision\\s*nocturne|visión\\s*nocturna|visão\\s*noturna|nachtzicht|ночн\\w*\\s*видени\\w*|暗視|야간\\s*투시|夜视", RegexOptions.IgnoreCase)),
            ("invert", new Regex("ters\\s*renk\\w*|renkleri\\s*ters|negatif|invert\\w*|negative|invertier\\w*|inverse\\w*|invertid\\w*|negatief|инверс\\w*|негатив|色を反転|색\\s*반전|反色|反转颜色", RegexOptions.IgnoreCase)),
            ("comic", new Regex("çizgi\\s*roman|comic\\w*|cómic|quadrinho\\w*|stripboek|комикс|コミック|만화|漫画", RegexOptions.IgnoreCase)),
        };
        FilterWords = new Regex(
            "\\b(filtre\\w*|filter\\w*|filtro\\w*|фильтр\\w*|ekran\\w*|screen|bildschirm|écran|pantalla|tela|scherm|экран)\\b|フィルター|필터|滤镜|画面|화면|屏幕",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // The "." in "d.écran" matches any character, so both apostrophe forms in "d'écran" match.
        ScreenFilterWords = new Regex(
            "ekran\\s*filtre\\w*|screen\\s*filter|bildschirmfilter|filtre\\s*d.écran|filtro\\s*de\\s*(pantalla|tela)|schermfilter|фильтр\\w*\\s*экрана|画面フィルター|화면\\s*필터|屏幕滤镜",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Includes the short German and Dutch words aus and uit. \b keeps them from matching
        // inside longer words.
        FilterOff = new Regex(
            "\\b(kapat\\w*|kaldır\\w*|turn\\s+off|switch\\s+off|disable|remove|stop|ausschalt\\w*|aus|désactive\\w*|enlève|quitar|desactiva\\w*|apaga\\w*|deslig\\w*|remove\\w*|uitzetten|uit|выключи\\w*|убери\\w*|отключи\\w*)\\b|オフ|消して|끄|꺼|关闭|关掉",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // Common verbs such as make, use and show match many sentences on their own. A match here
        // says little without FilterWords or FilterNames.
        FilterOnWords = new Regex(
            "\\b(aç\\w*|yap\\w*|uygula\\w*|başlat\\w*|ver|geç\\w*|turn\\s+on|switch\\s+on|enable|apply|make|use|show|start|einschalt\\w*|schalte?\\w*\\s+ein|aktivier\\w*|mach\\w*|active\\w*|applique\\w*|mets|activa\\w*|aplica\\w*|pon|lig\\w*|deix\\w*|ativa\\w*|aplique|zet|maak|включи\\w*|сделай|примени\\w*)\\b|オン|つけて|して|켜|해\\s*줘|바꿔|적용|打开|开启|应用|变成|改成",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Anchored whole-question forms with Turkish diacritics kept, unlike ConvertRx. "screen
        // time today" and "how long was i on my pc this week" both match.
        ScreenAskRx = new Regex(
            "^(?:bugün(?:kü)?\\s+|bu\\s+haftaki\\s+|bu\\s+hafta\\s+)?ekran\\s+süre(?:m|mi|si|min)?(?:\\s+(?:ne(?:\\s+kadar)?|kaç(?:\\s+saat)?|nedir|nasıl|ne\\s+durumda|göster))?(?:\\s+oldu)?$|^(?:bugün|bu\\s+hafta)\\s+(?:ne\\s+kadar|kaç\\s+saat)\\s+bilgisayar(?:da|ın\\s+başında)(?:\\s+(?:kaldım|oturdum|durdum|geçirdim))?$|^bu\\s+hafta\\s+en\\s+çok\\s+(?:hangi\\s+uygulamayı|neyi|ne)\\s+kullandım$|^haftam\\s+nasıl\\s+geçti$|^(?:my\\s+|what'?s\\s+my\\s+)?screen\\s*time(?:\\s+today|\\s+this\\s+week)?$|^how\\s+was\\s+my\\s+week$|^how\\s+long\\s+(?:have\\s+i\\s+been|was\\s+i)\\s+on\\s+(?:the|my)\\s+(?:computer|pc)(?:\\s+today|\\s+this\\s+week)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // These are window class names, not process names. StringComparer.Ordinal compares them
        // exactly, so case matters.
        Consoles = new(StringComparer.Ordinal) {
            "ConsoleWindowClass", "CASCADIA_HOSTING_WINDOW_CLASS", "mintty", "PuTTY",
            "VirtualConsoleClass", "Alacritty", "org.wezfurlong.wezterm",
        };

        TodoAddRx = new Regex(
            "^(?:(?:yapılacaklar(?:ıma|a)?|yapılacak listeme|listeme|görevlerime|görevlere)\\s+ekle|(?:yeni\\s+)?(?:yapılacak|görev)\\s+ekle|yapılacak|add\\s+(?:a\\s+)?(?:to-?do|task)|to-?do|task)\\s*[:,]?\\s+(?<t>.+)$|^(?:add\\s+)?(?<t>.+?)\\s+(?:(?:diye\\s+)?(?:yapılacaklar(?:ıma|a)|yapılacak listeme|listeme|görevlerime|görevlere)\\s+ekle|to\\s+(?:my\\s+|the\\s+)?(?:to-?do(?:\\s+list)?|todos|tasks|task list))$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // "what's on my to-do list today" matches through its optional "what's on", "my" and
        // "today" parts.
        TodoAskRx = new Regex(
            "^(?:bugün(?:kü)?\\s+)?(?:yapılacaklar(?:ım)?|görevler(?:im)?|yapılacak listem)(?:\\s+(?:neler|ne|nedir|var mı|listesi))?$|^(?:bugün\\s+)?ne(?:ler)?\\s+yapmam\\s+(?:lazım|gerek(?:iyor)?)$|^listemde ne var$|^(?:what'?s on\\s+)?(?:my\\s+)?(?:to-?do(?:\\s+list)?|tasks)(?:\\s+(?:for\\s+)?today)?$|^what (?:do i have to|should i) do today$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Weather requests use their own client, which cancels after 10 seconds.
        weatherHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }
}
