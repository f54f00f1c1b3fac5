/*
 * Builds the state objects the dock's web page reads, and applies the settings that page sends
 * back. AiStatus and Snapshot put together provider, model, Git, media and other state.
 * ApplySettings copies each key in the incoming JSON onto the settings inside one
 * SettingsStore.Update. While it does so it raises flags, and after the update those flags
 * re-place the dock, re-register hotkeys and refresh dependent services; AfterSettings then
 * handles overlay, temperature and weather setup. Context and ContextForAsync build the text added
 * to AI questions. OneShotAsync sends a single question to the selected provider without touching
 * chat history, and MailAiAsync builds mail prompts on top of it.
 */
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Welvavel;

sealed partial class WelvavelContext : ApplicationContext
{
    /// <summary>
    /// Collects the AI state the dock shows: the current provider, each provider's chosen model and
    /// model list, whether it is usable, Ollama's install, run and model state, and login and key
    /// flags. The Claude entry reuses the exe found once here, while the other providers go through
    /// Connected. The Ollama model list is sorted by Ollama.Order and then by name, the same order
    /// ModelsOf uses, so both lists show models in one order.
    /// </summary>
    object AiStatus()
    {
        var s = SettingsStore.Current;
        // This single lookup feeds both cli["claude"] and claudePath, so the two values always
        // agree within one snapshot.
        string exe = ClaudeService.FindExe();
        return new
        {
            provider = Premium.Provider,
            models = AiCatalog.Providers.ToDictionary(p => p, ModelOf),
            lists = AiCatalog.Providers.ToDictionary(p => p, ModelsOf),
            cli = AiCatalog.Providers.ToDictionary(p => p, p => p == "claude" ? exe != null : Connected(p)),
            // Ollama kurulu mu · çalışıyor mu · düzeltilmesi gerekiyor mu · yüklü modeller · önerilenler
            ollama = new
            {
                installed      = Ollama.Installed,
                running        = Ollama.Running,
                needsRepair    = Ollama.NeedsRepair,
                models         = Ollama.Models.OrderBy(m => Ollama.Order(m.name)).ThenBy(m => m.name)
                             .Select(m => new { name = m.name, label = Ollama.Label(m.name), size = m.size }),
                recommended    = Ollama.Recommended.Select(r => new
                {
                    name = r.id, sizeGb = r.gb,
                    desc = L.T(r.wt, r.en), note = L.T(r.wr, r.er),
                }),
                defaultModel   = "gemma3:4b",
            },
            loggedIn = new Dictionary<string, bool>        // giriş yapılmış mı
            {
                ["gemini"] = AgentTools.GeminiLoggedIn,
                ["openai"] = AgentTools.CodexLoggedIn,
            },
            apiKey = new Dictionary<string, bool>          // anahtar hazır mı
            {
                ["gemini"] = !string.IsNullOrEmpty(s.GeminiKey),
                ["openai"] = !string.IsNullOrEmpty(s.OpenAiKey),
            },
            claudeOk = s.ClaudeOk,
            claudePath = exe,            // bulunan EXE
            seen = s.ModelSeen,
        };
    }

    /// <summary>
    /// A provider counts as usable when it can actually run. Claude needs its exe to be found and
    /// Ollama needs at least one installed model. Gemini and OpenAI need either a login or a stored
    /// key. Any other name gives false.
    /// </summary>
    static bool Connected(string p) => p switch
    {
        "claude"  => ClaudeService.FindExe() != null,
        "ollama"  => Ollama.Models.Count > 0,
        "gemini"  => AgentTools.GeminiLoggedIn || !string.IsNullOrEmpty(SettingsStore.Current.GeminiKey),
        "openai"  => AgentTools.CodexLoggedIn || !string.IsNullOrEmpty(SettingsStore.Current.OpenAiKey),
        _ => false,
    };

    /// <summary>Sağlayıcının model listesi.</summary>
    static List<ModelInfo> ModelsOf(string p)
    {
        // Login-based Gemini and OpenAI get fixed or login-cached lists. Every other case falls
        // through to ModelCache under the plain provider name, or to a new empty list if nothing
        // is cached. For example, "gemini" without login fails the when-guard below and reads
        // ModelCache["gemini"].
        switch (p)
        {
            case "claude": return AiCatalog.Claude;
            case "ollama":
                // Installed Ollama models are turned into ModelInfo entries with Ollama.Label as
                // the display text.
                return Ollama.Models
                    .OrderBy(m => Ollama.Order(m.name)).ThenBy(m => m.name)
                    .Select(m => new ModelInfo(m.name, Ollama.Label(m.name))).ToList();
            // The when-guard makes the case match only when the provider uses login; otherwise
            // control leaves the switch and reads the cache.
            case "gemini" when AgentTools.UsesLogin(p): return GeminiModels();
            case "openai" when AgentTools.UsesLogin(p):
                // Login-based OpenAI offers exactly one entry, "default", so ModelOf resolves to
                // "default" for it.
                return new() { new("default", L.T("Varsayılan (ChatGPT'nin önerdiği)", "Default (ChatGPT's choice)")) };
        }
        // Anahtarla: önbellekteki liste
        return SettingsStore.Current.ModelCache.GetValueOrDefault(p) ?? new();
    }

    /// <summary>
    /// The list always starts with "auto". ModelOf falls back to list[0], so a saved Gemini login
    /// model that is no longer listed resolves to "auto". Models cached under "gemini@giris" follow
    /// after it.
    /// </summary>
    static List<ModelInfo> GeminiModels()
    {
        // Önce varsayılan · ardından o hesabın önbellekteki modelleri
        var list = new List<ModelInfo> { new("auto", L.T("Varsayılan (Antigravity seçer)", "Default (Antigravity picks)")) };
        // If nothing is cached under that key, the list holds only the "auto" entry.
        if (SettingsStore.Current.ModelCache.TryGetValue("gemini@giris", out var fromApi)) list.AddRange(fromApi);
        return list;
    }

    static string ModelKey(string p) => AgentTools.UsesLogin(p) ? p + "@giris" : p;

    static string ModelOf(string p)
    {
        // Key-based providers take their model straight from settings through ModelFor, without
        // checking it against any list.
        if (!AgentTools.UsesLogin(p)) return SettingsStore.Current.ModelFor(p);
        var list = ModelsOf(p);
        // A saved login model is kept only while it is still in the current list; otherwise the
        // first entry is used. For Gemini and OpenAI the login lists always hold at least one
        // fixed entry, so list[0] exists.
        return SettingsStore.Current.AiModels.TryGetValue(ModelKey(p), out var m) && list.Any(x => x.Id == m)
            ? m : list[0].Id;   // listede olmayan kayıtlı modeli sessizce tutmuyoruz
    }

    /// <summary>
    /// The full state object the dock's page receives in one piece. The version is the text before
    /// the first '+', so "X+Y" gives "X". For the Google mail app, only whether a client secret
    /// exists is reported, never its value. Each field calls its source afresh, so values reflect
    /// the moment of the call.
    /// </summary>
    object Snapshot() => new
    {
        dir = Detach.List(),
        version = Application.ProductVersion.Split('+')[0],
        beta = Flavor.Beta,
        settings = SettingsDto(),
        missed = hub.Missed,
        icons = hub.Icons,
        weather = WxDto(),
        mail = mail.Snapshot(),
        calendar = calendar.Snapshot(),
        account = Account.State(),
        mailApps = new { google = SettingsStore.Current.MailGoogleClientId,
                       googleSecret = !string.IsNullOrEmpty(SettingsStore.Current.MailGoogleClientSecret),
                       microsoft = SettingsStore.Current.MailMicrosoftClientId },
        media = media.Current,
        timeline = media.CurrentTimeline,
        monitors = MonitorList(),
        layout = Dock.LayoutInfo,   // dock'un yeni genişliğini JS'in bilmesi şart
        ai = AiStatus(),
        hotkeyOk = Dock.HotkeyOk, hotkeys = Dock.HotkeyList(),
        hotkeyText = Dock.TextHotkey, hotkeyClip = Dock.ClipHotkey,
        // toplantıdaysa · hangi uygulamayla
        meeting = new { active = InMeeting, app = meetingApp },
        fullscreen = Dock.Fullscreen,
        demo = Demo,      // ekran görüntüsü için sahte veri modunda mı
        premium = Premium.Snapshot(),   // abonelik + sağlayıcı listesi
    };

    /// <summary>Seçili Git deposu; yoksa ya da klasör silinmişse hata.</summary>
    static string GitRepo()
    {
        // Reads the repository currently chosen in settings.
        var repo = SettingsStore.Current.GitCurrent;
        // The property pattern rejects null and empty paths alike; a path whose folder was deleted
        // gets the same message.
        if (repo is not { Length: > 0 } || !Directory.Exists(repo))
            throw new Exception(L.T("Önce bir depo ekle.", "Add a repository first."));
        return repo;
    }

    /// <summary>Git panelinin durumu: seçili depo, değişiklikler, geçmiş, dallar ve depo listesi.</summary>
    static async Task<object> GitState()
    {
        // Git panel state. The chosen repository must still be listed and its folder must still
        // exist; otherwise the first listed repository whose folder exists is used. The result is
        // null when none remains.
        var s = SettingsStore.Current;
        // Git commands run only when the git executable was found.
        bool available = GitPanel.Exe != null;
        var saved = s.GitCurrent;
        string? current = saved is { Length: > 0 } && s.GitRepos.Contains(saved) && Directory.Exists(saved)
            ? saved : s.GitRepos.FirstOrDefault(Directory.Exists);
        object? status = null, log = null, branches = null;
        string? error = null;
        // The three reads run one after another. If one throws, the values already read are kept,
        // the later ones stay null, and the exception message goes into error instead of
        // propagating.
        if (available && current != null)
        {
            try
            {
                status = await GitPanel.StatusAsync(current);
                log = await GitPanel.LogAsync(current);
                branches = await GitPanel.BranchesAsync(current);
            }
            catch (Exception ex) { error = ex.Message; }
        }
        // Each project name is computed once and reused for the duplicate check below.
        var repos = s.GitRepos.Select(r => (Path: r, Name: GitPanel.ProjectName(r))).ToList();
        // A repository is renamed only when at least two repositories share its project name,
        // compared case-insensitively, and its name differs from its folder name. In that case " ·
        // folder" is appended. Example: two repositories named "app" in folders "app" and
        // "app-old". The first stays "app" because its name matches its folder, and the second
        // becomes "app · app-old".
        return new
        {
            available, current, status, log, branches, error,
            // aynı adlı projeler klasör adıyla ayrılır
            repos = repos.Select(r => new
            {
                path = r.Path,
                name = repos.Count(x => x.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase)) > 1
                       && !r.Name.Equals(Path.GetFileName(r.Path), StringComparison.OrdinalIgnoreCase)
                    ? r.Name + " · " + Path.GetFileName(r.Path) : r.Name,
            }),
        };
    }

    // Oyun modu kendiliğinden açıldı: ayarı kaydet, dock'a bildir, tepsiden haber ver
    public void GameAutoOn()
    {
        // The setting is saved first, so the SettingsDto pushed on the next line already shows
        // GameMode as on.
        SettingsStore.Update(s => s.GameMode = true);
        Dock.Push("settings", SettingsDto());
        Log.Write("oyun modu", "oyun algılandı: oyun modu kendiliğinden açıldı");
        // The balloon is asked to stay up for 8000 milliseconds and shows no icon.
        tray.ShowBalloonTip(8000,
            L.N("Oyun modu açıldı", "Game mode is on"),
            L.N("Bir oyun açıldı; hile önleyici riskini azaltmak için oyun sürerken çekiliyorum. "
                + "Risk yine de sıfır değil: dereceli oyunlardan önce beni tepsiden kapat. Ayarlar → Oyun ve performans.",
                "A game started; I'll step aside while you play to keep anti-cheat risk low. "
                + "It's not zero, though: before ranked games, quit me from the tray. Settings → Gaming and performance."),
            ToolTipIcon.None);
    }

    /// <summary>Nota bırakılan dosyaları ekler ve dock'a bildirir.</summary>
    public void NoteDropped(string note, List<string> paths)
    {
        // Attach errors become a toast carrying the exception message, so a failed attach still
        // gives visible feedback.
        try { Dock.Push("noteFiles", new { note, files = NoteStore.Attach(note, paths) }); }
        catch (Exception ex) { Dock.Push("toast", new { text = ex.Message }); }
    }

    /// <summary>Bırakılan dosyaları (var olanları) ek olarak dock'a iletir.</summary>
    public void AttachDropped(List<string> paths)
    {
        // File.Exists filters out missing paths and directories before Attachments.Describe sees
        // them.
        try { Dock.Push("attach", Attachments.Describe(paths.Where(File.Exists))); }
        catch (Exception ex) { Dock.Push("toast", new { text = ex.Message }); }
    }

    /// <summary>Uygulama/klasör bırakılınca doğrudan dock'a eklenir — "bunu dahil et mi" sorusu yoktur.
    /// <paramref name="at"/> varsa o sıraya, yoksa varsayılan yere. Tanınmayan ya da eklenemeyen
    /// her bırakma nedeniyle söylenir.</summary>
    public async void AddDropped(List<string> paths, int? at)
    {
        // Because this method is async void, there is no task a caller could observe, so every
        // failure is reported here as a toast. An empty drop list gets the "couldn't recognize"
        // message at once.
        if (paths.Count == 0)
        {
            Dock.Push("toast", new { text = L.T("Bırakılan şeyi tanıyamadım. Uygulamayı masaüstünden ya da Gezgin'den sürüklemeyi dene.",
                "I couldn't recognize what you dropped. Try dragging the app from the desktop or File Explorer.") });
            return;
        }
        List<PinnedApp> added;
        try
        {
            // Apps.Prepare runs through Sta.Run and is awaited; anything it throws lands in the
            // catch below.
            added = await Sta.Run(() => Apps.Prepare(paths));
        }
        catch (Exception ex)  // simge okunamayan kısayol vb. — sessiz "hiçbir şey olmadı" olmasın
        {
            // The failure is both logged and toasted, so an icon that can't be read does not end
            // silently.
            Log.Write("uygulamalar", "eklenemedi: " + ex.Message);
            Dock.Push("toast", new { text = "Eklenemedi: " + ex.Message });
            return;
        }
        if (added.Count == 0)
        {
            // Each dropped path is cut to 120 characters for the log and joined with " | ".
            Log.Write("uygulamalar", "bırakılan tanınmadı: " + string.Join(" | ", paths.Select(p => p.Length > 120 ? p[..120] : p)));
            Dock.Push("toast", new { text = L.T("Bırakılan şeyi tanıyamadım. Uygulamayı masaüstünden ya da Gezgin'den sürüklemeyi dene.",
                "I couldn't recognize what you dropped. Try dragging the app from the desktop or File Explorer.") });
            return;
        }
        // The count is taken before insertion so the two messages below can be told apart: "dock
        // full" versus "already on the dock".
        bool wasFull = SettingsStore.Current.Apps.Count >= 10;
        // at selects the position; when it is null, Apps.Insert picks the default place.
        var inserted = Apps.Insert(added, at);
        Dock.Push("apps", new { apps = SettingsStore.Current.Apps, newIds = inserted.Select(a => a.Id) });
        // Example: the dock holds 9 items and two apps are dropped; one is inserted, the count
        // reaches 10 and 1 < 2, so the "full" message appears. Example: the dock holds 5 items and
        // an app already on it is dropped; nothing is inserted and the dock wasn't full before, so
        // the "already on the dock" message appears.
        if (inserted.Count < added.Count && SettingsStore.Current.Apps.Count >= 10)
            Dock.Push("toast", new { text = L.T("Dock'ta yer kalmadı (en çok 10 öğe). Uygulamaları bir klasörde toplayabilirsin: birini diğerinin üstüne sürükle.",
                "The dock is full (10 items max). You can group apps in a folder: drag one onto another.") });
        else if (inserted.Count == 0 && !wasFull)
            Dock.Push("toast", new { text = L.T("Bu zaten dock'ta.", "This is already on the dock.") });
    }

    /// <summary>
    /// a carries only the keys that changed; each Json.Has check copies one of them. Flags raised
    /// inside the update lambda are acted on after it, so dock placement, hotkey registration and
    /// service refreshes run once, after the new values are stored.
    /// </summary>
    void ApplySettings(JsonElement a)
    {
        // The copy taken before the update lets the room window compare old values with new ones.
        var before = SettingsStore.Current.Copy();
        bool placeAgain = false, rezoom = false, hotkey = false, replayChanged = false;
        // Whether the user is on the free plan is read once and used for every Premium-only rule
        // in the update.
        bool free = !Premium.Active;
        SettingsStore.Update(s =>
        {
            // Monitors.Pick runs inside the update. The chosen monitor's name is saved after it,
            // once placeAgain is handled.
            if (Json.Has(a, "display"))
            {
                // The monitor is picked by its index; a missing index keeps the selected one.
                Monitors.Pick(Json.Num(a, "display", Monitors.Selected().Index));
                placeAgain = true;
            }
            // A new top offset moves the dock, so it has to be placed again.
            if (Json.Has(a, "offsetTop")) { s.DockOffsetTop = Json.Num(a, "offsetTop", 0); placeAgain = true; }
            // This only raises a flag; ReplaySettingsChanged runs after the update, once the
            // stored values are current.
            if (Json.Has(a, "videoRec") || Json.Has(a, "replayBuffer") || Json.Has(a, "replaySeconds")
                || Json.Has(a, "replayOn") || Json.Has(a, "replayAlways") || Json.Has(a, "replayVoice")
                || Json.Has(a, "recAudio") || Json.Has(a, "replayUi") || Json.Has(a, "overlayClock")
                || Json.Has(a, "openGrab") || Json.Has(a, "openGrabClip"))
                replayChanged = true;
            // Layout, label and style changes can alter the dock's size, so rezoom triggers
            // Dock.Place later.
            if (Json.Has(a, "iconLayout")) { s.IconLayout = Json.Str(a, "iconLayout"); rezoom = true; }
            if (Json.Has(a, "labels")) { s.ShowLabels = Json.Bool(a, "labels"); rezoom = true; }
            if (Json.Has(a, "dockStyle")) { s.DockStyle = Json.Str(a, "dockStyle"); rezoom = true; }
            if (Json.Has(a, "dockFrame")) s.DockFrame = Json.Str(a, "dockFrame");
            if (Json.Has(a, "dockRadius")) s.DockRadius = Json.Num(a, "dockRadius", 22);
            if (Json.Has(a, "dockShadow")) s.DockShadow = Json.Bool(a, "dockShadow");
            if (Json.Has(a, "dockGlow")) s.DockGlow = Json.Bool(a, "dockGlow");
            if (Json.Has(a, "peekExpand")) s.PeekExpand = Json.Bool(a, "peekExpand");
            if (Json.Has(a, "peekSeconds")) s.PeekSeconds = Json.Num(a, "peekSeconds", 15);
            if (Json.Has(a, "uiLook")) s.UiLook = Json.Str(a, "uiLook");
            if (Json.Has(a, "appColor")) s.AppColor = Json.Str(a, "appColor");
            if (Json.Has(a, "soundOn")) s.SoundOn = Json.Bool(a, "soundOn");
            if (Json.Has(a, "volume")) s.Volume = Json.Num(a, "volume", 70);
            if (Json.Has(a, "gradient")) s.Gradient = Json.Bool(a, "gradient");
            if (Json.Has(a, "ambient")) s.Ambient = Json.Bool(a, "ambient");
            if (Json.Has(a, "hideContactNames")) s.HideContactNames = Json.Bool(a, "hideContactNames");
            // When the request turns copilot on for a free user and Createx is above 2, neither
            // copilot nor createx changes. Otherwise each key that is present is copied, and
            // createx is stored as 1 or 0.
            if (Json.Bool(a, "copilot") && free && s.Createx > 2) { }
            else
            {
                if (Json.Has(a, "copilot")) s.Copilot = Json.Bool(a, "copilot");
                if (Json.Has(a, "createx")) s.Createx = Json.Bool(a, "createx") ? 1 : 0;
            }
            // Ücretsizde halüsinasyon önleme gücü sıfırda kalır
            if (Json.Bool(a, "guard") && free && s.Guard) { }
            else
            {
                // The achievement is hit whenever the guard key is present, whether guard is being
                // turned on or off.
                if (Json.Has(a, "guard"))     { s.Guard = Json.Bool(a, "guard"); Achievements.Hit("guard", null, 1); }
                if (Json.Has(a, "guardStrength")) s.GuardStrength = Json.Num(a, "guardStrength", 0);
            }
            // Whichever branch ran above, a guardStrength sent by a free user ends at 0.
            if (Json.Has(a, "guardStrength") && free && s.GuardStrength != 0) s.GuardStrength = 0;
            if (Json.Has(a, "mirror"))
            {
                s.Mirror = Json.Bool(a, "mirror");
                // MirrorSelf is cleared for free users, and for anyone when mirror is off. These
                // rules run only when the mirror key is present.
                if (free) s.MirrorSelf = false;   // ücretsizde kendi ekranını okuma kapalı kalır
                if (!s.Mirror) s.MirrorSelf = false;
            }
            if (Json.Has(a, "skillScan"))
            {
                s.SkillScan = Json.Bool(a, "skillScan");
                // Turning skill scanning off also removes two agent entries through Access.Remove.
                if (!s.SkillScan) { Access.Remove("agent/.ayna-net"); Access.Remove("agent/ornek.jsonl"); }
            }
            if (Json.Has(a, "mirrorBlur")) { s.MirrorBlur = Json.Bool(a, "mirrorBlur"); }
            // Premium.AiOrFallback may replace the requested provider; "claude" is the fallback
            // passed to Json.Str when the value is missing.
            if (Json.Has(a, "provider")) s.AiProvider = Premium.AiOrFallback(Json.Str(a, "provider", "claude"));
            // A Gemini model name containing ':' queues the Gemini login once, before the model is
            // saved.
            if (Json.Has(a, "geminiModel") && Json.Str(a, "geminiModel").Contains(':')) AgentTools.GeminiQueueLoginOnce();
            // The model is saved under ModelKey: "gemini@giris" when Gemini uses login, "gemini"
            // otherwise. The same applies to OpenAI on the next line.
            if (Json.Has(a, "geminiModel")) s.AiModels[ModelKey("gemini")] = Json.Str(a, "geminiModel", "gemini-2.5-flash");
            if (Json.Has(a, "openaiModel")) s.AiModels[ModelKey("openai")] = Json.Str(a, "openaiModel", "gpt-4.1-mini");
            // Keys are trimmed. A blank key clears the stored value to null, which turns
            // AiStatus's apiKey flag false; a non-blank key is stored through Secret.Protect.
            if (Json.Has(a, "geminiKey")) s.GeminiKey = Json.Str(a, "geminiKey").Trim() is { Length: > 0 } gk ? Secret.Protect(gk) : null;
            if (Json.Has(a, "openaiKey")) s.OpenAiKey = Json.Str(a, "openaiKey").Trim() is { Length: > 0 } ok ? Secret.Protect(ok) : null;
            // Runs after the provider and model keys are applied, so the state it remembers is the
            // new one.
            if (Json.Has(a, "provider") || Json.Has(a, "model")) s.RememberModelNow();
            if (Json.Has(a, "cloudKeywords")) s.CloudKeywords = Json.Bool(a, "cloudKeywords");
            if (Json.Has(a, "gameOverlay")) s.GameOverlay = Json.Bool(a, "gameOverlay");
            if (Json.Has(a, "overlayOnlyGames")) s.OverlayOnlyGames = Json.Bool(a, "overlayOnlyGames");
            // Sayfanın ve sohbetin değiştirdiği diğer ayarlar; sayılar sohbetteki sınırlarda kalır
            if (Json.Has(a, "allowActions")) s.AllowActions = Json.Bool(a, "allowActions");
            if (Json.Has(a, "allowCommands")) s.AllowCommands = Json.Bool(a, "allowCommands");
            if (Json.Has(a, "claudePath")) s.ClaudePath = Json.Str(a, "claudePath");
            if (Json.Has(a, "claudeStyle")) s.ClaudeStyle = Json.Str(a, "claudeStyle", "chat");
            if (Json.Has(a, "chatMemoryMinutes")) s.ChatMemoryMinutes = Json.Num(a, "chatMemoryMinutes", 1440);
            if (Json.Has(a, "nickname")) s.Nickname = Json.Str(a, "nickname");
            if (Json.Has(a, "birthday")) s.Birthday = Json.Str(a, "birthday");
            // An empty costume or "none" is stored as null; AfterSettings records the costume
            // achievement only for a non-null costume.
            if (Json.Has(a, "costume")) s.Costume = Json.Str(a, "costume") is { Length: > 0 } co && co != "none" ? co : null;
            if (Json.Has(a, "missYou")) s.MissYou = Json.Bool(a, "missYou");
            if (Json.Has(a, "missYouHours")) s.MissYouHours = Json.Num(a, "missYouHours", 4);
            if (Json.Has(a, "missWhenAway")) s.MissWhenAway = Json.Bool(a, "missWhenAway");
            if (Json.Has(a, "soundPack")) s.SoundPack = Json.Str(a, "soundPack", "classic");
            if (Json.Has(a, "specialSounds")) s.SpecialSounds = Json.Bool(a, "specialSounds");
            if (Json.Has(a, "timerAlarm")) s.TimerAlarm = Json.Bool(a, "timerAlarm");
            if (Json.Has(a, "danceWithMusic")) s.DanceWithMusic = Json.Bool(a, "danceWithMusic");
            if (Json.Has(a, "quietInFullscreen")) s.QuietInFullscreen = Json.Bool(a, "quietInFullscreen");
            // The notification time is kept between 3 and 60 seconds, so 1 becomes 3 and 90
            // becomes 60.
            if (Json.Has(a, "notifySeconds")) s.NotifySeconds = Math.Clamp(Json.Num(a, "notifySeconds", 8), 3, 60);
            if (Json.Has(a, "notesFrom")) s.NotesFrom = Json.Str(a, "notesFrom");
            if (Json.Has(a, "hoverOpen")) s.HoverOpen = Json.Bool(a, "hoverOpen");
            if (Json.Has(a, "dockPinned")) s.DockPinned = Json.Bool(a, "dockPinned");
            if (Json.Has(a, "altMode")) s.AltMode = Json.Str(a, "altMode", "normal");
            if (Json.Has(a, "hideDistance")) s.HideDistance = Json.Num(a, "hideDistance", 150);
            // Zoom is kept between 50 and 200, so 250 becomes 200; a changed zoom also re-places
            // the dock.
            if (Json.Has(a, "uiZoom")) { s.UiZoom = Math.Clamp(Json.Num(a, "uiZoom", 100), 50, 200); rezoom = true; }
            if (Json.Has(a, "convPinned")) s.ConvPinned = Json.Bool(a, "convPinned");
            // Each of these lists is replaced as a whole by what Strings reads from the request.
            if (Json.Has(a, "sysItems")) s.SysItems = Strings(a, "sysItems");
            if (Json.Has(a, "finTabOrder")) s.FinTabOrder = Strings(a, "finTabOrder");
            if (Json.Has(a, "finTabHidden")) s.FinTabHidden = Strings(a, "finTabHidden");
            if (Json.Has(a, "autoGameMode")) s.AutoGameMode = Json.Bool(a, "autoGameMode");
            if (Json.Has(a, "gameSummon")) s.GameSummon = Json.Str(a, "gameSummon", "hotkey");
            if (Json.Has(a, "gpuShare")) s.GpuShare = Json.Num(a, "gpuShare", 50);
            if (Json.Has(a, "drawFps")) s.DrawFps = Json.Num(a, "drawFps", 0);
            if (Json.Has(a, "drawInGames")) s.DrawInGames = Json.Bool(a, "drawInGames");
            if (Json.Has(a, "hotkeyZoomOn")) s.HotkeyZoomOn = Json.Bool(a, "hotkeyZoomOn");
            if (Json.Has(a, "benchSeconds")) s.BenchSeconds = Json.Num(a, "benchSeconds", 60);
            if (Json.Has(a, "overlayItems")) s.OverlayItems = Strings(a, "overlayItems");
            if (Json.Has(a, "overlayPos")) s.OverlayPos = Json.Str(a, "overlayPos", "tl");
            if (Json.Has(a, "overlayLayout")) s.OverlayLayout = Json.Str(a, "overlayLayout", "list");
            if (Json.Has(a, "overlaySize")) s.OverlaySize = Json.Num(a, "overlaySize", 14);
            if (Json.Has(a, "overlayBg")) s.OverlayBg = Json.Num(a, "overlayBg", 55);
            if (Json.Has(a, "replayOn")) s.ReplayOn = Json.Bool(a, "replayOn");
            if (Json.Has(a, "replayAlways")) s.ReplayAlways = Json.Bool(a, "replayAlways");
            if (Json.Has(a, "replayVoice")) s.ReplayVoice = Json.Bool(a, "replayVoice");
            if (Json.Has(a, "replaySeconds")) s.ReplaySeconds = Json.Num(a, "replaySeconds", 30);
            if (Json.Has(a, "tempAlert")) s.TempAlert = Json.Bool(a, "tempAlert");
            if (Json.Has(a, "tempAlertCpu")) s.TempAlertCpu = Json.Num(a, "tempAlertCpu", 95);
            if (Json.Has(a, "tempAlertGpu")) s.TempAlertGpu = Json.Num(a, "tempAlertGpu", 87);
            if (Json.Has(a, "restReminder")) s.RestReminder = Json.Bool(a, "restReminder");
            // The rest reminder is kept between 20 and 600 minutes, so 10 becomes 20.
            if (Json.Has(a, "restMinutes")) s.RestMinutes = Math.Clamp(Json.Num(a, "restMinutes", 90), 20, 600);
            if (Json.Has(a, "screenTime")) s.ScreenTime = Json.Bool(a, "screenTime");
            if (Json.Has(a, "weeklySummary")) s.WeeklySummary = Json.Bool(a, "weeklySummary");
            if (Json.Has(a, "morningSummary")) s.MorningSummary = Json.Bool(a, "morningSummary");
            if (Json.Has(a, "calendarRemindMinutes")) s.CalendarRemindMinutes = Json.Num(a, "calendarRemindMinutes", 10);
            if (Json.Has(a, "mailNotify")) s.MailNotify = Json.Bool(a, "mailNotify");
            if (Json.Has(a, "winNotify")) s.WinNotify = Json.Bool(a, "winNotify");
            if (Json.Has(a, "updateNotify")) s.UpdateNotify = Json.Bool(a, "updateNotify");
            if (Json.Has(a, "autoUpdate")) s.AutoUpdate = Json.Bool(a, "autoUpdate");
            if (Json.Has(a, "meetingMode")) s.MeetingMode = Json.Bool(a, "meetingMode");
            if (Json.Has(a, "meetingHide")) s.MeetingHide = Json.Bool(a, "meetingHide");
            if (Json.Has(a, "clipHistory")) s.ClipHistory = Json.Bool(a, "clipHistory");
            if (Json.Has(a, "crossClip")) s.CrossClip = Json.Bool(a, "crossClip");
            if (Json.Has(a, "textShortcuts")) s.TextShortcuts = Json.Bool(a, "textShortcuts");
            if (Json.Has(a, "quickLook")) s.QuickLook = Json.Bool(a, "quickLook");
            if (Json.Has(a, "tidySuggest")) s.TidySuggest = Json.Bool(a, "tidySuggest");
            if (Json.Has(a, "weatherFx")) s.WeatherFx = Json.Bool(a, "weatherFx");
            if (Json.Has(a, "weatherPlace")) s.WeatherPlace = Json.Str(a, "weatherPlace");
            if (Json.Has(a, "voiceLanguage")) s.VoiceLanguage = Json.Str(a, "voiceLanguage", "dock");
            if (Json.Has(a, "voiceSensitivity")) s.VoiceSensitivity = Json.Num(a, "voiceSensitivity", 1);
            if (Json.Has(a, "roomPinned")) s.RoomPinned = Json.Bool(a, "roomPinned");
            if (Json.Has(a, "roomSize")) s.RoomSize = Json.Str(a, "roomSize", "m");
            if (Json.Has(a, "roomOpacity")) s.RoomOpacity = Json.Num(a, "roomOpacity", 100);
            if (Json.Has(a, "roomNotify")) s.RoomNotify = Json.Bool(a, "roomNotify");
            if (Json.Has(a, "roomOverlay")) s.RoomOverlay = Json.Bool(a, "roomOverlay");
            if (Json.Has(a, "roomOverlayGames")) s.RoomOverlayGames = Json.Bool(a, "roomOverlayGames");
            if (Json.Has(a, "roomOverlayPos")) s.RoomOverlayPos = Json.Str(a, "roomOverlayPos", "lt");
            if (Json.Has(a, "roomOverlayDim")) s.RoomOverlayDim = Json.Num(a, "roomOverlayDim", 25);
            // The presence of any one of these keys re-registers hotkeys after the update and
            // pushes the new hotkey list to the dock.
            if (Json.Has(a, "hotkeyMeta") || Json.Has(a, "hotkeys") || Json.Has(a, "hotkeyText") || Json.Has(a, "hotkeyClip") || Json.Has(a, "overlayToggle") || Json.Has(a, "overlayClear") || Json.Has(a, "gameOverlay") || Json.Has(a, "overlayItems") || Json.Has(a, "overlayPos") || Json.Has(a, "overlayOnlyGames") || Json.Has(a, "tempAlert") || Json.Has(a, "weatherFx") || Json.Has(a, "weatherPlace") || Json.Has(a, "quickMenu") || Json.Has(a, "dockHide") || Json.Has(a, "edgeOnly") || Json.Has(a, "edgeReveal") || Json.Has(a, "ticker") || Json.Has(a, "tickerWidth") || Json.Has(a, "tickerClock") || Json.Has(a, "cameraOn") || Json.Has(a, "chatHotkey") || Json.Has(a, "calcKey") || Json.Has(a, "phonebookKey")) hotkey = true;
            // The presence of any one of these keys makes the dock be placed again after the
            // update.
            if (Json.Has(a, "labels") || Json.Has(a, "iconLayout") || Json.Has(a, "dockHide") || Json.Has(a, "dockStyle")
                || Json.Has(a, "dockFrame") || Json.Has(a, "dockRadius") || Json.Has(a, "dockShadow") || Json.Has(a, "dockGlow")
                || Json.Has(a, "peekExpand") || Json.Has(a, "peekSeconds")
                || Json.Has(a, "edgeOnly") || Json.Has(a, "edgeReveal") || Json.Has(a, "autoIcons"))
                rezoom = true;
        });
        // Runs outside the update lambda, so it sees the stored values.
        if (replayChanged) ReplaySettingsChanged();
        // Sağlayıcı elle değiştirilince Ollama buna uysun
        if (Json.Has(a, "provider")) OllamaFollowProvider("başka yapay zekâ seçildi");
        // Do-not-disturb goes through SetDnd rather than a direct property write.
        if (Json.Has(a, "dnd")) SetDnd(Json.Bool(a, "dnd"));
        // Only the six listed personality values are accepted, and free users can only choose
        // "standart". Both chat services start new chats so the next reply uses the new
        // personality.
        if (Json.Has(a, "personality") && Json.Str(a, "personality") is "kanka" or "yakin" or "dost" or "standart" or "resmi" or "gamer")
            if (!free || Json.Str(a, "personality") == "standart")
            {
                SettingsStore.Update(s => s.Personality = Json.Str(a, "personality"));
                claude.NewChat(); api.NewChat();
                Log.Write("welvavel", "kişilik: " + Json.Str(a, "personality"));
            }
        // Autostart is applied through Autostart.Set rather than stored here.
        if (Json.Has(a, "autostart")) Autostart.Set(Json.Bool(a, "autostart"));
        // The language must be "system" or one of L.Codes, and it must differ from the stored
        // value.
        if (Json.Has(a, "language") && (Json.Str(a, "language") == "system"
                                        || L.Codes.Contains(Json.Str(a, "language"))))
            if (Json.Str(a, "language") != SettingsStore.Current.Language)
            {
                // LanguageChanged runs only when the effective code changes. Example: switching
                // from an explicit code to "system" when the system resolves to that same code
                // stores the new value but calls nothing.
                var was = L.Code;   // "Sistem" ile değişip öyle kalırsa seçim aslında değişmemiş olabilir
                SettingsStore.Update(s => s.Language = Json.Str(a, "language"));
                Log.Write("welvavel", "dil: " + Json.Str(a, "language"));
                if (L.Code != was) LanguageChanged();
            }
        // placeAgain takes precedence over rezoom; either way Dock.Place runs once.
        if (placeAgain)
        {                                                 // yeniden bulma: eski dizin artık geçersiz
            // The monitor name is stored because the index Pick used can point to a different
            // monitor later.
            SettingsStore.Update(s => s.MonitorName = Monitors.Selected().Name);
            Dock.Place();
        }
        else if (rezoom) Dock.Place();   // boyut da değişmiş olabilir

        if (hotkey)
        {
            Dock.RegisterHotkeys();
            Dock.Push("hotkeys", Dock.HotkeyList());
        }
        // Text shortcuts and quick look share one refresh; hotkey zoom and drawing in games share
        // InputHooks.Refresh.
        if (Json.Has(a, "textShortcuts") || Json.Has(a, "quickLook")) TextShortcuts.Refresh();
        if (Json.Has(a, "hotkeyZoomOn") || Json.Has(a, "drawInGames")) InputHooks.Refresh();
        // The Windows notification watcher is started or stopped to match the value just stored.
        if (Json.Has(a, "winNotify")) { if (SettingsStore.Current.WinNotify) winNotify.Start(); else winNotify.Stop(); }
        if (Json.Has(a, "meetingMode")) CheckMeeting();
        if (Json.Has(a, "meetingHide")) ApplyCaptureAffinity();
        // The room window is updated only if it is open and not disposed. Any key starting with
        // "room" passes it the settings copy taken before the update.
        if (RoomWindow.Current is { } rw2 && !rw2.IsDisposed)
        {
            if (a.EnumerateObject().Any(p => p.Name.StartsWith("room")))
                rw2.SettingsChanged(before);
            if (Json.Has(a, "uiLook") || Json.Has(a, "appColor") || Json.Has(a, "soundOn") || Json.Has(a, "volume"))
                rw2.PushLook();
        }
    }

    void AfterSettings(JsonElement a)
    {
        // Turning the game overlay off resets overlayPreviewUntil to 0 before the overlay is set
        // up again.
        if (Json.Has(a, "gameOverlay") && !SettingsStore.Current.GameOverlay) overlayPreviewUntil = 0;
        // Each setup call runs only when one of its own keys is present in the request.
        if (Json.Has(a, "gameOverlay") || Json.Has(a, "overlayItems") || Json.Has(a, "overlayOnlyGames")) OverlaySetup();
        if (Json.Has(a, "tempAlert")) TempSetup();
        if (Json.Has(a, "weatherFx") || Json.Has(a, "weatherPlace")) WeatherFxSetup();
        if (Json.Has(a, "costume") && SettingsStore.Current.Costume != null) Achievements.Hit("costume", null, 1);
    }

    /// <summary>Her soruya eklenen kısa bağlam: saat, dock uygulamaları, müzik, bekleyenler, dil.</summary>
    string Context()
    {
        // Rebuilt on every call, so the time, music and counts are current for each question.
        var s = SettingsStore.Current;
        var now = DateTime.Now;
        // With no dock apps the text says "yok" instead of leaving the list empty.
        string apps = s.Apps.Count == 0 ? "yok" : string.Join(", ", Apps.All(s.Apps).Select(x => x.Name));
        var m = media.Current;
        string player = string.IsNullOrEmpty(m.App) ? "müzik uygulaması" : m.App;
        // There are three music states. When playing, it names the player, title and artist; when
        // the player is available but not playing, it says paused; otherwise not playing. With no
        // app name, a generic player word is used.
        string music = m.Playing ? $"{player} çalıyor: {m.Title} — {m.Artist}"
            : m.Available ? player + " açık ama duraklatılmış" : "çalmıyor";
        // The date is formatted with the Tr culture. The language name comes from LangNative,
        // falling back to the raw code when it has no entry.
        return $"[Bağlam] Şu an {now.ToString("d MMMM yyyy dddd, HH:mm", Tr)}. Dock'taki uygulamalar: {apps}. Müzik: {music}. "
            + $"Rahatsız etmeyin: {(s.Dnd ? "açık" : "kapalı")}. Bekleyen hatırlatma: {hub.Reminders.Count}. Okunmamış mail: {mail.Unread}. "
            + $"Welvavel'in arayüz dili: {LangNative.GetValueOrDefault(L.Code, L.Code)}. Welvavel Premium: {(Premium.Active ? "var" : "yok")}.";
    }

    /// <summary>
    /// Starts from the base context plus WelvavelDataAsync. For Premium it then adds mail,
    /// calendar, meeting and finance blocks in that order, each only when its regex matches the
    /// question and the block is non-empty.
    /// </summary>
    async Task<string> ContextForAsync(string question, string recent = "")
    {
        var ctx = Context();
        var data = await WelvavelDataAsync(question, recent);
        if (data is { Length: > 0 }) ctx = ctx + "\n" + data;
        // Free users get only the base context plus WelvavelDataAsync. The mail, calendar, meeting
        // and finance reads below need Premium.
        if (!Premium.Active) return ctx;   // ücretsizde Finans/Mail/Toplantı okumaları yok

        // Konu geçmiyorsa mail/takvim/toplantı okunmaz
        if (Regex.IsMatch(question, "mail|e-?posta|gelen kutu|ileti|mesaj(lar)?ım|inbox|messages?", RegexOptions.IgnoreCase))
        {
            // mail.ContextForAi is given 15.
            var m = mail.ContextForAi(15);
            if (m is { Length: > 0 }) ctx = ctx + "\n" + m;
        }
        // The calendar regex covers Turkish and English schedule words, including "today",
        // "tomorrow" and a whole-word "free".
        if (Regex.IsMatch(question, "takvim|toplant|etkinlik|program|randevu|bug[üu]n|yar[ıi]n|ajanda|m[üu]sait|calendar|meeting|event|schedule|appointment|today|tomorrow|agenda|\\bfree\\b|available", RegexOptions.IgnoreCase))
        {
            var c = calendar.ContextForAi();
            if (c is { Length: > 0 }) ctx = ctx + "\n" + c;
        }
        if (Regex.IsMatch(question, "toplant|g[öo]r[üu][şs]me|konu[şs]mu[şs]tuk|konu[şs]tu[gğ]umuz|meeting|\\bcall\\b|discuss|besprech|meeting|r[ée]union|reuni[oó]n|reuni[ãa]o|встреч|совещан|созвон|会議|ミーティング|회의|미팅|会议", RegexOptions.IgnoreCase))
        {
            // Ollama'da 24 bin karakter = ~6 bin token: modelin penceresinin yarısından fazlası bu tek
            // bölüme giderdi; bu yüzden orada daha kısa tutulur.
            var meet = MeetStore.ContextForAi(question, Premium.Provider == "ollama" ? 6_000 : 24_000);
            if (meet is { Length: > 0 }) ctx = ctx + "\n" + meet;
        }
        // The dotted capital İ is replaced with a plain i before invariant lowercasing, then
        // TopicMoney decides whether the question is about money.
        if (TopicMoney.IsMatch(question.Replace('İ', 'i').ToLowerInvariant()))
            if (Finance.Data.Items.Count > 0 || Finance.Data.Accounts.Count > 0)
                ctx = ctx + "\n" + FinanceAssets.ContextForAi();
        return ctx;
    }

    /// <summary>Konuşmaya kayıt OLMADAN tek soru: sohbet geçmişinin üstüne basılmaz.
    /// Seçili sağlayıcıya göre yol seçilir; 4 dakikada yanıt gelmezse hata.</summary>
    async Task<string> OneShotAsync(string question, string context)
    {
        // Each route starts its work on Task.Run and completes the shared TaskCompletionSource.
        // RunContinuationsAsynchronously keeps the awaiting code off the thread that sets the
        // result. Setup problems, such as Ollama missing or no key, are thrown directly before any
        // task starts. The empty list none is passed as history, so nothing is stored in a
        // conversation.
        var s = SettingsStore.Current;
        var provider = Premium.Provider;
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var none = new List<(string, string)>();
        if (provider == "ollama")
        {
            if (!Connected("ollama"))
                throw new Exception(L.T("Ollama henüz kurulmadı. Ayarlar → Yapay zekâ → Ollama'dan tek tıkla kurabilirsin.",
                                        "Ollama isn't set up yet. You can set it up in one click in Settings → AI → Ollama."));
            // ModelOf supplies the chosen Ollama model; a result or an exception is forwarded into
            // tcs.
            _ = Task.Run(async () => { try { tcs.TrySetResult(await AgentTools.OllamaAsync(question, Context(), ModelOf(provider))); } catch (Exception ex) { tcs.TrySetException(ex); } });
        }
        else if (provider == "claude")
        {
            _ = Task.Run(async () => { try { tcs.TrySetResult(await AgentTools.ClaudeOnceAsync(none, question, context)); } catch (Exception ex) { tcs.TrySetException(ex); } });
        }
        else if (AgentTools.UsesLogin(provider))   // oturumla giriş
        {
            // The model is read before the task starts, so the value used is fixed at call time.
            var model = ModelOf(provider);
            _ = Task.Run(async () =>
            {
                try { tcs.TrySetResult(provider == "gemini" ? await AgentTools.GeminiAsync(none, question, context, model) : await AgentTools.CodexAsync(none, question, context, model)); }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });
        }
        else   // anahtarla
        {
            // The key-based route needs both a key and a model from settings; if either is
            // missing, it throws with the provider's title in the message.
            var key = s.KeyFor(provider); var model = s.ModelFor(provider);
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(model))
                throw new Exception(L.T(AiCatalog.Title(provider) + " bağlı değil. Ayarlar → Yapay zekâ'dan giriş yap.", AiCatalog.Title(provider) + " isn't connected. Sign in from Settings → AI."));
            _ = Task.Run(async () =>
            {
                // Streamed pieces are appended here, and the joined text becomes the result once
                // the call returns.
                var full = new StringBuilder();
                void OnDelta(string d) => full.Append(d);
                try
                {
                    if (provider == "gemini")
                        await GeminiApi.SendAsync(key, model, new List<ChatMsg>(), question, context, _ => { }, OnDelta, none);
                    else
                    {
                        // OpenAI models of kind web, image or video go to MediaAsync, which writes
                        // into full directly instead of through OnDelta.
                        var kind = AiCatalog.SystemKindOf(model);
                        if (kind is "web" or "image" or "video") await OpenAiApi.MediaAsync(key, kind, question, new List<ChatMsg>(), full);
                        else await OpenAiApi.SendAsync(key, model, new List<ChatMsg>(), question, context, _ => { }, OnDelta, none);
                    }
                    tcs.TrySetResult(full.ToString());
                }
                catch (Exception ex) { tcs.TrySetException(ex); }
            });
        }
        // WaitAsync stops waiting after 4 minutes and the timeout becomes a localized message. The
        // background call is not cancelled; its result simply goes unobserved.
        try { return await tcs.Task.WaitAsync(TimeSpan.FromMinutes(4)); }
        catch (TimeoutException) { throw new Exception(L.T("Yapay zekâ çok uzun sürdü; tekrar dene.", "The AI took too long; try again.")); }
    }

    /// <summary>Mail sekmesinin AI düğmeleri: özetle / yanıt yaz / taslak oluştur — konuşmaya KAYDOLMAZ
    /// (one-shot üretici). Mail gövdesi yalnız bu çağrı için prompta eklenir; ne bağlama ne geçmişe
    /// kalıcı olarak yazılır.</summary>
    async Task<object?> MailAiAsync(JsonElement a)
    {
        // Any mode other than "compose" or "summary" builds the reply prompt.
        var mode = Json.Str(a, "mode");   // reply | summary | compose
        var hint = Json.Str(a, "hint").Trim();
        // The user's note is added only when the trimmed hint is non-empty.
        var note = hint.Length > 0 ? "\nKullanıcının notu (buna göre yaz): " + hint : "";
        string q;
        if (mode == "compose")
        {
            // Hesabın adı varsa imza olarak kullanılır
            var me = SettingsStore.Current.MailAccounts.FirstOrDefault(x => x.Id == Json.Str(a, "account"));
            var name = me is { Name.Length: > 0 } ? me.Name : "";
            q = $"Bir e-posta yazmama yardım et. Sadece mailin gövde metnini yaz (konu satırı, açıklama ya da seçenek ekleme). {Persona.LangName} yaz (kullanıcının notu başka bir dildeyse o dilde). Kısa, doğal ve kibar olsun; selamlama ve kapanış ekle{(name.Length > 0 ? $", imza olarak \"{name}\" kullan." : ", imza koyma.")}\nAlıcı: {Json.Str(a, "to")}\nKonu: {Json.Str(a, "subject")}{note}";
        }
        else
        {
            // The uid is read as a number and cast to uint for the mail lookup.
            var m = await mail.ReadForAiAsync(Json.Str(a, "account"), (uint)Json.Num(a, "uid"));
            // The mail block carries sender, local date in the Tr format, subject and body between
            // fixed start and end markers.
            var mailBlock = $"\n\n--- MAİL ---\nKimden: {m.from}\nTarih: {m.date.ToLocalTime().ToString("d MMMM yyyy HH:mm", Tr)}\nKonu: {m.subject}\n\n{m.body}\n--- SON ---";
            q = mode == "summary" ? "Aşağıdaki maili " + Persona.LangName + " olarak 2-4 kısa maddeyle özetle. Benden bir şey isteniyorsa, tarih ya da saat varsa ayrıca belirt. Sadece özeti yaz." + mailBlock
                : $"Aşağıdaki maile {m.account} adına bir yanıt taslağı yaz. Mail hangi dildeyse o dilde yaz. Kısa ve doğal ol; selamlama ve kapanış ekle, imza olarak \"{m.account}\" kullan. Sadece yanıtın metnini yaz (alıntı, konu satırı, açıklama ya da seçenek ekleme)." + note + mailBlock;
        }
        // Only the base Context() is passed, so no extra mail, calendar or finance reads happen,
        // and nothing is added to chat history.
        return new { text = await OneShotAsync(q, Context()) };
    }
}
