/*
 * Sets up the tray application and wires its services to the dock window. The constructor takes
 * one of two paths: the Rooms flavor builds a small tray menu, hands off to RoomsStart and
 * returns, while the full app builds the larger menu, runs one-time settings migrations,
 * subscribes service events to Dock.Push and starts services, timers and delayed background jobs.
 * Events that may fire off the UI thread go through Ui.Post before touching the dock. RoomsTick
 * runs every minute and either relaunches for remote sync changes or applies a pending update, but
 * only when the room window is unseen or the user is idle. premiumWas and the level flags hold
 * state that later calls compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Welvavel;

sealed partial class WelvavelContext : ApplicationContext
{
    JsonElement[] announceItems = [];
    DateTime announceFetchedAt = DateTime.MinValue;
    string arecOut = "";
    string arecType = "wav";
    /// <summary>
    /// Fires every 250 ms once started; the stopwatch beside it measures elapsed time independently
    /// of the tick rate.
    /// </summary>
    readonly System.Windows.Forms.Timer benchClock = new() { Interval = 250 };
    readonly System.Diagnostics.Stopwatch benchWatch = new();
    readonly TrayIcons icons = new();
    readonly NotifyHub hub = new();
    readonly MediaWatcher media = new();
    readonly ClaudeService claude = new();
    readonly ApiChatService api = new();
    readonly CliChatService cli = new();
    readonly OllamaChatService ollama = new();
    readonly FileIndex files = new();
    readonly MailHub mail = new();
    readonly CalendarHub calendar = new();
    readonly WinNotifyWatcher winNotify = new();
    /// <summary>
    /// Keys compare case-insensitively, so two names differing only in letter case share one entry.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, string> appIcons = new(StringComparer.OrdinalIgnoreCase);
    readonly System.Windows.Forms.Timer morningClock = new() { Interval = 60000 };
    readonly System.Windows.Forms.Timer clipClock = new() { Interval = 150 };
    readonly System.Windows.Forms.Timer meetingClock = new() { Interval = 2000 };
    /// <summary>
    /// Milliseconds since system boot, taken when the context is built.
    /// </summary>
    readonly long startedAt = Environment.TickCount64;
    /// <summary>
    /// Starts true, so the UI side of SetLevelWanted counts as wanting level data until told
    /// otherwise.
    /// </summary>
    bool levelUi = true;
    readonly Dictionary<string, string> findIcons = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> quitIcons = new(StringComparer.OrdinalIgnoreCase);
    string lyricsKey = "";
    List<(string, string)> undoMoves = new();
    List<string> undoDirs = new();
    readonly System.Windows.Forms.Timer overlayClock = new() { Interval = 250 };
    Dictionary<string, object> overlayVals = new();
    /// <summary>
    /// Half of long.MinValue rather than MinValue itself, so a tick count minus this value stays
    /// within long range and reads as very long ago.
    /// </summary>
    long overlayValsAt = long.MinValue / 2;
    readonly Dictionary<int, FpsSession> fpsSessions = new();
    /// <summary>
    /// Count 1 with a maximum of 1, so only one holder can be inside at a time; the other two gates
    /// below work the same way.
    /// </summary>
    readonly SemaphoreSlim spotifyGate = new(1, 1);
    List<RecAudioSource> replayAudio = new();
    DateTime restSince = DateTime.MinValue;
    readonly Dictionary<string, int> restUse = new();
    readonly System.Windows.Forms.Timer sensorsClock = new() { Interval = 120000 };
    readonly Dictionary<string, string> spIds = new();
    readonly SemaphoreSlim spFollowGate = new(1, 1);
    string spFollowId = "";
    string spFollowTitle = "";
    string spMissKey = "";
    readonly SemaphoreSlim spIdGate = new(1, 1);
    readonly System.Windows.Forms.Timer tempClock = new() { Interval = 5000 };
    long tempToldAt = long.MinValue / 2;
    DateTime weatherAsked = DateTime.MinValue;
    /// <summary>
    /// Starts with empty strings and zeros until real weather data replaces it.
    /// </summary>
    WxState wx = new("", 0, 0, "", "", 0, "");

    public WelvavelContext(bool devTools, bool demo)
    {
        DevTools = devTools;
        Demo = demo;
        // Created before the flavor check because both branches use the dock.
        Dock = new DockForm(this);
        if (Flavor.Rooms)
        {
            // Given a bare item that is never added to the rooms menu, so dndItem is not left null
            // in this flavor.
            dndItem = new ToolStripMenuItem();
            var rrMenu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false, Font = new("Segoe UI", 9.5f) };
            var openItem = rrMenu.Items.Add(
                "", null, (_, _) => ShowRoomsWindow());
            rrMenu.Items.Add(new ToolStripSeparator());
            var quitItem = rrMenu.Items.Add(
                "", null, (_, _) => ExitApp());
            // Texts are filled in on every opening, so a language change is picked up the next
            // time the menu opens.
            rrMenu.Opening += (_, _) =>
            {
                openItem.Text = L.T("Welvavel Rooms'u aç", "Open Welvavel Rooms");
                quitItem.Text = L.T("Çıkış", "Quit");
            };
            System.Drawing.Icon roomsTrayIcon;
            // Falls back to the normal tray icon when RoomsIcon is null or the sized Icon cannot
            // be built from it.
            try { roomsTrayIcon = RoomWindow.RoomsIcon != null ? new System.Drawing.Icon(RoomWindow.RoomsIcon, SystemInformation.SmallIconSize) : icons.Normal; }
            catch { roomsTrayIcon = icons.Normal; }
            tray = new NotifyIcon { Text = "Welvavel Rooms", ContextMenuStrip = rrMenu, Icon = roomsTrayIcon, Visible = true };
            tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowRoomsWindow(); };
            tray.BalloonTipClicked += (_, _) => ShowRoomsWindow();
            RoomsStart();
            // Everything below belongs to the full app only; the Rooms flavor stops here.
            return;
        }
        var menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = false, Font = new("Segoe UI", 9.5f) };
        var askItem = new ToolStripMenuItem("", null, (_, _) => OpenChat());
        menu.Items.Add(askItem);
        menu.Items.Add("Mail", null, (_, _) => Open("mail"));
        var notesItem = menu.Items.Add("", null, (_, _) => Open("notes"));
        // CheckOnClick is off because the check mark is read from settings when the menu opens,
        // not flipped by the click itself.
        dndItem = new ToolStripMenuItem("", null, (_, _) => SetDnd(!SettingsStore.Current.Dnd)) { CheckOnClick = false };
        menu.Items.Add(dndItem);
        var alwaysItem = new ToolStripMenuItem("", null, (_, _) => SetAlwaysOpen(!SettingsStore.Current.AlwaysOpen));
        menu.Items.Add(alwaysItem);
        var settingsItem = menu.Items.Add("", null, (_, _) => Open("settings"));
        menu.Items.Add(new ToolStripSeparator());
        var exitItem = menu.Items.Add("", null, (_, _) => ExitApp());
        menu.Opening += (_, _) =>
        {
            askItem.Text = L.T("Welvavel'e sor", "Ask Welvavel");
            // Shows the label of the bound "ask" hotkey, or clears the hint when none is bound.
            askItem.ShortcutKeyDisplayString = Dock.HotkeyNow("ask") is { } h ? Hotkeys.Label(h) : null;
            notesItem.Text = L.T("Bildirimler", "Notifications");
            dndItem.Text = L.T("Rahatsız etmeyin", "Do Not Disturb");
            alwaysItem.Text = L.T("Sürekli açık", "Always open");
            settingsItem.Text = L.T("Ayarlar", "Settings");
            exitItem.Text = L.T("Çıkış", "Quit");
            dndItem.Checked = SettingsStore.Current.Dnd;
            alwaysItem.Checked = SettingsStore.Current.AlwaysOpen;
        };
        tray = new NotifyIcon { Text = "Welvavel™", ContextMenuStrip = menu, Visible = true };
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Open(); };
        UpdateTray();
        // Standing notes never pop up in Do Not Disturb, fullscreen, a hidden game or a meeting.
        hub.CanShowNow = () => !SettingsStore.Current.Dnd && !Dock.Fullscreen && !Dock.GameHidden && !InMeeting;
        hub.Show += n => Dock.Push("notify", n);
        hub.Added += (n, icon) => Dock.Push("noteAdd", new { n, icon });
        hub.Removed += id => Dock.Push("noteDel", new { id });
        hub.MissedChanged += UpdateTray;
        // Media events go through Ui.Post before reaching Dock.Push; the MusicMemory handler on
        // the next line is called directly.
        media.Changed += st => Ui.Post(() => Dock.Push("media", st));
        media.Changed += MusicMemory.Heard;
        media.TimelineChanged += tl => Ui.Post(() => Dock.Push("timeline", tl));
        media.Level += v => Ui.Post(() => Dock.Push("level", Math.Round(v, 3)));
        ScreenFilter.WelvavelWindow = Dock.Handle;
        ScreenFilter.Changed += () =>
        {
            ApplyCaptureAffinity();
            FilterPush("state");
        };
        Apps.FitDock();
        Apps.MigrateFeatureItems();
        // One-time migration: hides the sysinfo item once and then sets the flag, so a user who
        // later shows it again is not overridden at the next start.
        if (!SettingsStore.Current.SysInfoButtonSeen)
            SettingsStore.Update(s =>
            {
                if (!s.HiddenItems.Contains("sysinfo")) s.HiddenItems.Add("sysinfo");
                s.SysInfoButtonSeen = true;
            });
        if (!SettingsStore.Current.OverlayStatsSeen)
            SettingsStore.Update(s =>
            {
                // Example: ["cpu","fps","gpu"] becomes ["cpu","fps","fpsStats","frametime","gpu"];
                // without "fps" nothing is inserted, but the flag is still set.
                int i = s.OverlayItems.IndexOf("fps");
                if (i >= 0 && !s.OverlayItems.Contains("fpsStats")) s.OverlayItems.InsertRange(i + 1, new[] { "fpsStats", "frametime" });
                s.OverlayStatsSeen = true;
            });
        if (demo && SettingsStore.Current.Apps.Count == 0)
        { // test setup: a few apps that are certain to be on the computer
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            Apps.Add([Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                      Path.Combine(sys, "notepad.exe"), Path.Combine(sys, "Taskmgr.exe"), Path.Combine(sys, "cmd.exe")]);
        }

        files.Changed += () => Ui.Post(() => Dock.Push("index", new { state = files.State, count = files.Count }));

        // A burst of changes queues a single UI push.
        mail.Changed += () => { if (Interlocked.Exchange(ref mailQueued, 1) == 0) Ui.Post(() => { mailQueued = 0; Dock.Push("mail", mail.Snapshot()); }); };
        mail.NewMail += (a, m) => Ui.Post(() => OnNewMail(a, m));
        Dock.Show();
        hub.Start();
        media.Start();
        files.Busy = () => Dock.GameHidden || Dock.FullscreenApp;
        files.Start();
        // The callback records the app name in settings before exiting.
        QuitApps.Start(name =>
        {
            SettingsStore.Update(s => s.QuitAppLast = name);
            ExitApp();
        });
        ReplayInit();
        Premium.Start();
        RoomAccount.Start();
        SteamApi.Start();
        // Baseline that OnPremiumChanged compares against, so only real flips of Premium.Active
        // restart mail, voice and chats.
        premiumWas = Premium.Active;
        if (premiumWas) Dock.RegisterHotkeys();
        Premium.Changed += OnPremiumChanged;
        Account.Changed += () => Dock.Push("account", Account.State());
        Account.Changed += () =>
        {
            // The cloud check runs on the thread pool; a failure is only logged, and the cloud
            // state push below goes out either way.
            if (Account.SignedIn) _ = Task.Run(async () =>
            {
                try
                {
                    var found = await CloudSync.OnSignedInAsync();
                    if (found != null) Ui.Post(() => Dock.Push("cloudFound", found));
                }
                catch (Exception e) { Log.Write("bulut", "girişte yoklanamadı: " + e.Message); }
            });
            Ui.Post(() => Dock.Push("cloud", CloudSync.State()));
        };
        CloudSync.Changed += () => Ui.Post(() => Dock.Push("cloud", CloudSync.State()));
        // One minute after startup, every key is marked as touched with "*".
        _ = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(60)); CloudSync.Touched("*"); });
        // Mail runs only under Premium here; OnPremiumChanged starts or stops it later.
        if (Premium.Active) mail.Start();

        winNotify.Arrived += t => Ui.Post(() => OnWinToast(t));
        if (SettingsStore.Current.WinNotify) winNotify.Start();

        _ = Task.Run(async () =>
        {
            // Delayed 20 seconds so the login check stays out of the way of startup.
            await Task.Delay(TimeSpan.FromSeconds(20));
            if (ClaudeService.FindExe(false) != null)
                await ClaudeService.LoggedInAsync();
        });

        if (Ollama.Installed)
        {
            Ollama.ReadModelsFromDisk();
            if (Premium.Provider == "ollama") _ = Task.Run(async () =>
            {
                if (await Ollama.StartAsync()) Ui.Post(() => Dock.Push("ai", AiStatus()));
            });
        }

        Updater.Ready += v => Ui.Post(() => { OnUpdateReady(v); Dock.Push("updateReady", new { version = v }); });
        // The owner needs a window handle; if the dock has none yet, it is set once the handle is
        // created.
        if (Dock.IsHandleCreated) StoreUpdate.Owner = Dock.Handle;
        else Dock.HandleCreated += (_, _) => StoreUpdate.Owner = Dock.Handle;
        Updater.Start();
        CheckVersionChanged();
        // One-shot timer: the tick stops it before capturing, so each Start gives a single capture
        // 150 ms later.
        clipClock.Tick += (_, _) => { clipClock.Stop(); ClipHistory.Capture(); CrossClip.OnClipboard(); };
        meetingClock.Tick += (_, _) =>
        {
            CheckMeeting();
            // The 2 matches the two-second interval; time counts as active when input is under two
            // minutes old or a fullscreen app is running.
            ScreenTime.Tick(2, Native.IdleTime < TimeSpan.FromMinutes(2) || Dock.FullscreenApp);
        };
        meetingClock.Start();
        ClipHistory.Changed += () => Dock.Push("clipsChanged", new { });
        CrossClip.Received += (kind, text) => Dock.Push("crossClip", new { kind, text });
        CrossClip.Start();
        OverlaySetup();

        TempSetup();

        if (!Flavor.Test)
        {
            SensorsUpdateSetup();
        }
        // Deletes both cached voice folders; a failure on one folder is ignored and the loop moves
        // on to the next.
        void purgeTtsCache()
        {
            string[] dirs = [Path.Combine(Paths.Local, "kokoro"), Paths.Of("piper")];
            foreach (string dir in dirs) if (Directory.Exists(dir))
                try { Directory.Delete(dir, true); Log.Write("ses", "sesli yanıtların dosyaları silindi: " + dir); }
                catch { }
        }
        _ = Task.Run(purgeTtsCache);
        Achievements.Unlocked += id => Ui.Post(() => Dock.Push("achv", new { id, state = Achievements.Snapshot() }));
        // The seed is a delegate, so the counts are read when Achievements calls it, not here.
        Achievements.Seed(() => new()
        {
            ["chat"] = ChatStore.UserMessages(), ["todo"] = Todos.DoneCount, ["memo"] = NoteStore.Count,
            ["fin"] = Finance.Data.Items.Count, ["clip"] = ClipHistory.Count,
            ["costume"] = SettingsStore.Current.Costume != null ? 1 : 0, ["routine"] = Routines.AnyRun ? 1 : 0,
        });
        Achievements.Today();
        // Tries once every 30 seconds for up to 60 tries, about 30 minutes; success sets the flag
        // so later starts skip this, and exceptions are swallowed so the next try still runs.
        if (!SettingsStore.Current.WelvavelAudioHealed) _ = Task.Run(async () =>
        {
            for (int i = 0; i < 60; i++)
            {
                await Task.Delay(30000);
                try { if (AudioMixer.HealWelvavel()) { SettingsStore.Update(x => x.WelvavelAudioHealed = true); break; } }
                catch { }
            }
        });
        QuickLook.Init(Dock);
        WeatherFxSetup();
        // Text shortcuts and input hooks are held back while a game is hidden or anti-cheat
        // software is running; input hooks are also held back while a game is in front.
        TextShortcuts.Blocked = () => Dock.GameHidden || GameDetect.AntiCheatRunning;
        TextShortcuts.Refresh();
        InputHooks.Blocked = () => Dock.GameHidden || Dock.GameFront || GameDetect.AntiCheatRunning;
        InputHooks.AntiCheat = () => GameDetect.AntiCheatRunning;
        InputHooks.Spotlight = on => { if (on) { Spotlight.Show(); Dock.Push("gesture", "spotlight"); } else Spotlight.Hide(); };
        InputHooks.AltMenu = (pt, under) => { Dock.Push("gesture", "altmenu"); AltMenu.OpenAsync(this, pt, under); };
        InputHooks.Zoom = (mode, at) => { Dock.Push("gesture", mode); ZoomIt.Start(this, mode, at); };
        QuickLook.Shown += () => Dock.Push("gesture", "quicklook");
        InputHooks.ZoomOpen = () => ZoomIt.Open;
        InputHooks.Refresh();
        Todos.Changed += () => Ui.Post(() => Dock.Push("todoChanged", Todos.Snapshot()));
        _ = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(45)); await BugReport.FlushAsync(); });
        _ = Task.Run(Calendar.PruneArchivesAsync);
        calendar.Upcoming += e => Ui.Post(() => OnUpcoming(e));
        calendar.Changed += () => Ui.Post(() => Dock.Push("calendar", calendar.Snapshot()));
        // Each minute, every one of these checks runs in order on the UI timer thread.
        morningClock.Tick += (_, _) => { CheckMorning(); CheckMissYou(); CheckRest(); CheckBirthday(); CheckIdleUpdate(); CheckIdleSync(); CloudSync.Tick(); CheckFinanceReminders(); CheckPriceAlerts(); Achievements.Today(); CheckTodos(); CheckTidy(); CheckWeekly(); CheckAnnounce(); };
        // Runs only when FirstSeen is 0, which is its unset state.
        if (SettingsStore.Current.FirstSeen == 0) Touch(false);
        media.Changed += st => Ui.Post(() => LookupLyrics(st));
        StartVoice();
        morningClock.Start();
        // The first announcement check waits 25 seconds; after that the minute timer repeats it.
        _ = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(25)); Ui.Post(CheckAnnounce); });
    }

    /// <summary>Welvavel Rooms start: the tray's startup sequence for the rooms flavor.</summary>
    void RoomsStart()
    {
        Dock.Show();
        // Rooms does not use the audio level feed, so it is switched off before media starts.
        media.LevelWanted = false;
        media.Start();
        Premium.Start();
        RoomAccount.Start();
        premiumWas = Premium.Active;
        Account.Changed += () => Ui.Post(() => RoomWindow.Current?.PushApp());
        Account.Changed += () =>
        {
            if (Account.SignedIn) _ = Task.Run(async () =>
            {
                try { await CloudSync.OnRoomsSignedInAsync(); }
                catch (Exception e) { Log.Write("bulut", "Welvavel Rooms girişte eşitlenemedi: " + e.Message); }
            });
        };
        _ = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(60)); CloudSync.Touched("*"); });
        Premium.Changed += () => Ui.Post(() => RoomWindow.Current?.PushApp());
        Updater.Ready += _ => Ui.Post(() => RoomWindow.Current?.PushApp());
        Updater.Start();
        // Each minute RoomsTick decides on sync restarts and updates.
        roomsClock = new() { Interval = 60000 };
        roomsClock.Tick += (_, _) => RoomsTick();
        roomsClock.Start();
        // ContinueWith runs on the thread pool, so the window work is posted back to the UI; if
        // the app is exiting or the web view reported false, nothing opens.
        Dock.WebReady.ContinueWith(t => Ui.Post(() =>
        {
            if (Exiting || !t.Result) return;
            roomsBooted = true;
            var rw = RoomWindow.Ensure(this);
            // When started in the tray, the window is created but not shown.
            if (!StartInTray) rw.ShowRooms(true);
        }), TaskScheduler.Default);
    }

    /// <summary>Tray icon click / balloon click: shows or brings the room window forward.</summary>
    public void ShowRoomsWindow()
    {
        if (Exiting) return;
        roomsBooted = true;
        var rw = RoomWindow.Ensure(this);
        // The Rooms flavor, or a pinned room window, toggles the standalone window; otherwise
        // rooms open inside the dock.
        if (Flavor.Rooms || SettingsStore.Current.RoomPinned) rw.Toggle();
        else Open("rooms");
    }

    /// <summary>Welvavel Rooms' standing pass: remote sync restarts and idle auto-update.</summary>
    void RoomsTick()
    {
        CloudSync.Tick();
        // A restart needs pending remote changes, sync enabled and allowed, no voice call, and
        // either an unseen room window or idle time of at least IdleForUpdate.
        if (!Exiting && CloudSync.RemotePending && CloudSync.Enabled && CloudSync.MayRestart
            && !RoomWindow.InVoice && (RoomWindow.Current is not { IsDisposed: false, IsShown: true } || Native.IdleTime >= IdleForUpdate))
        {
            CloudSync.Restarting();
            CloudSync.Flush();
            // The second argument is true when the window is unseen.
            Restarter.Relaunch("bulut: özel odalarda başka bilgisayardan değişiklik",
                               RoomWindow.Current is not { IsDisposed: false, IsShown: true });
            // Exit is posted rather than run inline, and the return keeps the update path below
            // from running in the same tick.
            Ui.Post(ExitApp);
            return;
        }
        // Updates follow the same rules: never during voice, and only with auto-update on and an
        // update pending.
        if (Exiting || !Updater.HasPending || !SettingsStore.Current.AutoUpdate || RoomWindow.InVoice) return;
        var rr = RoomWindow.Current;
        bool unseen = rr is not { IsDisposed: false, IsShown: true };
        // A visible window blocks the update until the user has been idle at least IdleForUpdate.
        if (!unseen && Native.IdleTime < IdleForUpdate) return;
        // An unseen window relaunches with "--tray" so the app comes back hidden; otherwise no
        // extra arguments are passed.
        Updater.ApplyPending(
            () => Ui.Post(ExitApp),
            unseen ? ["--tray"] : null);
    }

    public void RoomsUnread(int n)
    {
        if (!Flavor.Rooms) return;
        // Example: n = 3 gives "Welvavel Rooms (3)"; 0 or a negative count gives the plain name;
        // errors setting the text are ignored.
        try { tray.Text = n > 0 ? $"Welvavel Rooms ({n})" : "Welvavel Rooms"; } catch { }
    }

    void OnPremiumChanged()
    {
        // The snapshot is pushed on every change, even when Active stays the same.
        Dock.Push("premium", Premium.Snapshot());
        // Everything below runs only when Active actually flips, compared with premiumWas.
        if (Premium.Active == premiumWas) return;
        premiumWas = Premium.Active;
        if (Premium.Active) mail.Start();
        else mail.Stop();
        StartVoice();
        claude.NewChat();
        api.NewChat();
        Dock.Push("ai", AiStatus());
        Dock.Push("settings", SettingsDto());
        OllamaFollowProvider("Premium'da başka yapay zekâ seçili");
        // Hotkey registration and the refreshed list are posted to the UI thread.
        Ui.Post(() => { Dock.RegisterHotkeys(); Dock.Push("hotkeys", Dock.HotkeyList()); });
    }

    public void SetLevelWanted(bool? ui = null, bool? gameHidden = null)
    {
        // A null argument keeps that flag as it was. Example: ui true and gameHidden true turn the
        // level feed off; a later call with gameHidden false alone turns it back on.
        levelUi = ui ?? levelUi; levelGame = gameHidden ?? levelGame;
        media.LevelWanted = levelUi && !levelGame;
    }

    /// <summary>
    /// Ollama is needed when it is the Premium provider, or when caps is set and a caption
    /// translation language is chosen.
    /// </summary>
    bool OllamaNeeded => Premium.Provider == "ollama" || (caps != null && SettingsStore.Current.CaptionTranslate.Length > 0);
    void OllamaIdleCheck(string why)
    {
        // Shuts Ollama down in the background when it is installed but nothing needs it, passing
        // the reason and the current ollama model.
        if (Ollama.Installed && !OllamaNeeded) _ = Task.Run(() => Ollama.ShutdownAsync(why, [ModelOf("ollama")]));
    }
}
