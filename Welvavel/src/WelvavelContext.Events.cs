/*
 * Turns calendar, mail, Windows toast and room events into Note objects for hub.Deliver or
 * hub.AddMissed. It also decides when the Dock gets update, sync, meeting, lyrics and settings
 * messages through Dock.Push, which takes a message name and an anonymous payload. Handlers read
 * SettingsStore.Current and write back through SettingsStore.Update. The two clipboard watchers
 * poll every 600 ms until a matching value is added or their token is cancelled. Meeting state,
 * screen-capture hiding and the tray icon are recomputed from shared fields such as InMeeting,
 * recorder, arec and hub.Unseen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    /// <summary>
    /// Returns at once when Ollama is not installed. When it is the selected provider, a background
    /// task makes sure it runs and then pushes the AI status on the UI thread. Any other provider
    /// goes to OllamaIdleCheck with the given reason.
    /// </summary>
    private void OllamaFollowProvider(string why)
    {
        if (!Ollama.Installed) return;
        if (Premium.Provider == "ollama")
        {
            Task.Run(async () =>
            {
                // The || short-circuits, so StartAsync is awaited only when Running is false. A
                // failed start pushes nothing.
                bool running = Ollama.Running || await Ollama.StartAsync();
                if (running)
                    Ui.Post(() => Dock.Push("ai", AiStatus()));
            });
            return;
        }
        OllamaIdleCheck(why);
    }

    /// <summary>
    /// Only builds the localized exception; the caller decides whether to throw it.
    /// </summary>
    private static Exception PremiumError()
    {
        return new InvalidOperationException(L.T("Bu özellik Welvavel Premium'a özel.", "This feature is part of Welvavel Premium."));
    }

    private void OnUpcoming(CalEvent e)
    {
        if (!Premium.Active) return;
        // Rounds to the nearest minute. An event at 10:30 seen at 10:24:40 gives 5.33, so 5 and
        // "Starts in 5 minutes". A result of 0 or less, such as an event under 30 seconds away or
        // already started, gives "Starting now".
        int minutes = (int)Math.Round((e.Start - DateTime.Now).TotalMinutes);
        string when = minutes > 0
            ? L.N($"{minutes} dakika sonra başlıyor ({e.Start:HH:mm})", $"Starts in {minutes} minutes ({e.Start.ToString("t", L.Culture)})")
            : L.N("Şimdi başlıyor", "Starting now");
        // The location is appended after a separator only when it is non-empty, so an event
        // without one shows just the time text.
        hub.Deliver(new Note
        {
            Source = L.N("Takvim", "Calendar"),
            Kind = "calendar",
            Title = e.Title,
            Body = when + (e.Location.Length > 0 ? " · " + e.Location : "")
        });
    }

    /// <summary>
    /// Delivers the morning summary at most once per day. Every guard must pass: premium is active,
    /// the setting is on, no summary yet today, it is 05:00 or later, at least 30 s have passed
    /// since startedAt, the user was active within the last minute, and neither DND nor fullscreen
    /// is on.
    /// </summary>
    private void CheckMorning()
    {
        WelvavelSettings s = SettingsStore.Current;
        // Uses the yyyy-MM-dd form, which is also stored in LastSummaryDate, so the string
        // comparison below detects a summary already sent today.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        if (!Premium.Active) return;
        if (!s.MorningSummary || s.LastSummaryDate == today || DateTime.Now.Hour < 5) return;
        // TickCount64 counts milliseconds, so this skips the first 30 seconds after startedAt.
        if (Environment.TickCount64 - startedAt < 30000L) return;
        if (Native.IdleTime > TimeSpan.FromMinutes(1) || s.Dnd || Dock.Fullscreen) return;
        // The date is stored before the summary is built, so later calls on the same day stop at
        // the LastSummaryDate check.
        SettingsStore.Update(x => x.LastSummaryDate = today);
        hub.Deliver(BuildSummary());
    }

    private Note BuildSummary()
    {
        WelvavelSettings s = SettingsStore.Current;
        int hour = DateTime.Now.Hour;
        // Hours 0–11 give the morning greeting, 12–17 the afternoon one and 18–23 the evening one;
        // at 14:00 hour is 14, so "Good afternoon".
        string greet = hour < 12 ? L.N("Günaydın", "Good morning")
            : hour < 18 ? L.N("İyi günler", "Good afternoon")
            : L.N("İyi akşamlar", "Good evening");
        // Appends a suffix per Personality value; an unknown or empty value just gets "!".
        greet = Premium.Personality switch
        {
            "kanka" => greet + L.N(" kanka!", ", buddy!"),
            "yakin" => greet + L.N(" canım! 💜", ", my dear! 💜"),
            "gamer" => greet + L.N(" oyuncu! 🎮", ", player! 🎮"),
            "resmi" => greet + ".",
            _ => greet + "!"
        };

        var lines = new List<string>();
        if (calendar.HasFeeds)
        {
            // Keeps today's events that are all-day or have not ended yet, so finished meetings
            // are left out.
            List<CalEvent> events = calendar.Day(DateTime.Today).Where(e => e.AllDay || e.End > DateTime.Now).ToList();
            // Names at most three events via CalendarHub.Line and adds an ellipsis if there are
            // more: 5 events give "5 events today: A, B, C…".
            lines.Add(events.Count != 0
                ? L.N($"Bugün {events.Count} etkinlik: ", $"{events.Count} event{(events.Count == 1 ? "" : "s")} today: ")
                    + string.Join(", ", events.Take(3).Select(CalendarHub.Line)) + (events.Count > 3 ? "…" : ".")
                : L.N("Bugün takviminde etkinlik yok.", "No events on your calendar today."));
        }
        if (s.MailAccounts.Count > 0)
        {
            // The sender names from UnreadFrom(2) go in parentheses. An ellipsis is added when
            // Unread is larger than the number of names, so 7 unread with 2 names gives "7 unread
            // mail (X, Y…)."
            List<string> from = mail.UnreadFrom(2);
            lines.Add(mail.Unread == 0
                ? L.N("Okunmamış mailin yok.", "No unread mail.")
                : L.N($"{mail.Unread} okunmamış mail", $"{mail.Unread} unread mail")
                    + (from.Count > 0 ? " (" + string.Join(", ", from) + (mail.Unread > from.Count ? "…" : "") + ")." : "."));
        }
        // Unix seconds of the next local midnight. Every reminder due before it is counted,
        // including overdue ones.
        long end = new DateTimeOffset(DateTime.Today.AddDays(1)).ToUnixTimeSeconds();
        int reminders = hub.Reminders.Count(r => r.Due < end);
        if (reminders > 0)
            lines.Add(L.N($"Bugün {reminders} hatırlatman var.", $"You have {reminders} reminder{(reminders == 1 ? "" : "s")} today."));
        if (Todos.DueToday().Count > 0)
            lines.Add(TodoSummary());
        SettingsStore.Update(x => x.TodoDigestDate = DateTime.Today.ToString("yyyy-MM-dd"));
        if (lines.Count == 0)
            lines.Add(L.N("Bugün için bir planın görünmüyor; bir şey lazım olursa buradayım.", "Nothing planned for today; I'm here if you need anything."));
        return new Note { Source = "Welvavel", Kind = "summary", Title = greet, Body = string.Join("\n", lines) };
    }

    /// <summary>
    /// Takes the current clipboard text as a baseline, so only newly copied text is tested.
    /// </summary>
    private async Task WatchCalendarUrl(CancellationToken ct)
    {
        string before = await AgentTools.Clip();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(600, ct);
                string c = await AgentTools.Clip();
                // Accepts an https or webcal URL that ends in .ics or has an /ical/ path segment,
                // with an optional query string. Matching ignores case, and re-copying the same
                // text is ignored.
                if (c == before || !Regex.IsMatch(c, "^(https|webcal)://\\S+(\\.ics|/ical/\\S+)(\\?\\S*)?$", RegexOptions.IgnoreCase))
                    continue;
                // The baseline moves to the tried link, so a failing link is not retried every 600
                // ms; the user must copy something else.
                before = c;
                Ui.Post(() => Dock.Push("calendarLink", new { state = "trying" }));
                try
                {
                    CalendarFeed feed = await calendar.AddAsync(c, "");
                    Ui.Post(() => Dock.Push("calendarLink", new { state = "ok", name = feed.Name, feeds = calendar.Snapshot() }));
                    // Stops after the first feed that is added. Errors are pushed to the Dock and
                    // polling goes on.
                    return;
                }
                catch (Exception e)
                {
                    Ui.Post(() => Dock.Push("calendarLink", new { state = "error", error = e.Message }));
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task WatchAppPassword(string address, CancellationToken ct)
    {
        string before = await AgentTools.Clip();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // When the token is cancelled, Task.Delay throws OperationCanceledException, which
                // the outer catch swallows to end the loop quietly.
                await Task.Delay(600, ct);
                string c = await AgentTools.Clip();
                // Matches four groups of four letters, each optionally followed by a space or
                // hyphen, e.g. "abcd efgh ijkl mnop" or "abcdefghijklmnop".
                if (c == before || !Regex.IsMatch(c, "^([a-zA-Z]{4}[ -]?){3}[a-zA-Z]{4}$"))
                    continue;
                before = c;
                Ui.Post(() => Dock.Push("mailLink", new { state = "trying" }));
                try
                {
                    // The copied text is used as the password for the given address. On success
                    // the loop returns; on failure it waits for a different clipboard value.
                    MailAccount acc = await mail.AddImapAsync(address, c, "", null);
                    Ui.Post(() => Dock.Push("mailLink", new { state = "ok", address = acc.Address, accounts = mail.Snapshot() }));
                    return;
                }
                catch (Exception e)
                {
                    Ui.Post(() => Dock.Push("mailLink", new { state = "error", error = e.Message }));
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void OnNewMail(MailAccount a, MailItem m)
    {
        // Three switches must all be on: premium, the global MailNotify setting and the account's
        // own Notify flag.
        if (!Premium.Active || !SettingsStore.Current.MailNotify || !a.Notify) return;
        hub.Deliver(new Note
        {
            Source = "Mail",
            Kind = "mail",
            Title = m.FromName,
            Body = m.Subject + (m.Preview.Length > 0 ? "\n" + m.Preview : ""),
            ActionId = $"{a.Id}:{m.Uid}"
        });
    }

    private async void OnWinToast(WinToast t)
    {
        WelvavelSettings s = SettingsStore.Current;
        // Each new AUMID is recorded in WinNotifySeen before the on/mute check, so muted apps and
        // apps seen while the feature is off still appear in the list built by WinNotifyState.
        if (!s.WinNotifySeen.ContainsKey(t.Aumid))
            SettingsStore.Update(x => x.WinNotifySeen[t.Aumid] = t.App);
        // Mute entries are compared case-insensitively.
        if (!s.WinNotify || s.WinNotifyMuted.Contains(t.Aumid, StringComparer.OrdinalIgnoreCase)) return;
        Log.Write("windows bildirimi", t.App);
        var note = new Note { Source = t.App, Kind = "app", Title = t.Title, Body = t.Body };
        // The click target and the icon are awaited one after the other before delivery, so the
        // note carries both.
        note.ActionId = await WinNotifyWatcher.TargetAsync(t);
        note.Icon = await AppIconAsync(t.Aumid);
        hub.Deliver(note);
    }

    /// <summary>
    /// Caches one icon per AUMID. A failed lookup stores null too, so it is not retried.
    /// </summary>
    private async Task<string> AppIconAsync(string aumid)
    {
        if (appIcons.TryGetValue(aumid, out string icon)) return icon;
        try
        {
            // Asks the shell's AppsFolder item for a 48 px icon via Sta.Run.
            icon = await Sta.Run(() => Apps.IconOf("shell:AppsFolder\\" + aumid, 48));
        }
        catch
        {
            icon = null;
        }
        return appIcons[aumid] = icon;
    }

    private async Task<string> QuitIconAsync(string path)
    {
        // A missing or empty path returns null without caching, so a file that appears later is
        // still looked up.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        if (quitIcons.TryGetValue(path, out string icon)) return icon;
        try
        {
            icon = await Sta.Run(() => Apps.IconOf(path, 48));
        }
        catch
        {
            icon = null;
        }
        return quitIcons[path] = icon;
    }

    /// <summary>
    /// Icons are fetched one app at a time in QuitApps order, so the list keeps the stored order.
    /// </summary>
    private async Task<object> QuitAppsState()
    {
        WelvavelSettings s = SettingsStore.Current;
        var apps = new List<object>();
        foreach (QuitApp app in s.QuitApps)
            apps.Add(new { exe = app.Exe, name = app.Name, icon = await QuitIconAsync(app.Path) });
        return new { apps, last = s.QuitAppLast };
    }

    /// <summary>
    /// Throws localized exceptions for invalid input; the message text is meant for the user.
    /// </summary>
    private async Task<object> QuitAppAdd(QuitApp app)
    {
        // Only .exe names are accepted, and Welvavel's own exe is refused.
        if (!app.Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new Exception(L.T("Bir program (.exe) seç.", "Choose a program (.exe)."));
        // Compares the file name only, ignoring case, with the running process's own executable.
        if (app.Exe.Equals(Path.GetFileName(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase))
            throw new Exception(L.T("Welvavel'in kendisi listeye eklenemez.", "Welvavel itself can't be added to the list."));
        // A blank name becomes the exe name without extension, so "game.exe" shows as "game".
        if (string.IsNullOrWhiteSpace(app.Name))
            app.Name = Path.GetFileNameWithoutExtension(app.Exe);
        SettingsStore.Update(s =>
        {
            // Removing any entry with the same exe name, ignoring case, before adding keeps one
            // entry per program and moves an updated one to the end.
            s.QuitApps.RemoveAll(x => x.Exe.Equals(app.Exe, StringComparison.OrdinalIgnoreCase));
            s.QuitApps.Add(app);
        });
        QuitApps.IgnoreRunning();
        QuitApps.Refresh();
        Log.Write("oyun modu", "kapatan uygulama eklendi: " + app.Exe);
        // Besides the refreshed list, reports whether the program is running now and the name it
        // was given.
        return new { state = await QuitAppsState(), running = QuitApps.IsRunning(app.Exe), name = app.Name };
    }

    private async Task<object> WinNotifyState()
    {
        WelvavelSettings s = SettingsStore.Current;
        var apps = new List<object>();
        // A non-null system name from WinNotifyWatcher replaces the stored app name. The list is
        // then sorted by the shown name in the current culture, ignoring case.
        var seen = s.WinNotifySeen
            .Select(p => (id: p.Key, name: WinNotifyWatcher.SystemName(p.Key) ?? p.Value))
            .OrderBy(p => p.name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var (id, name) in seen)
        {
            bool muted = s.WinNotifyMuted.Contains(id, StringComparer.OrdinalIgnoreCase);
            apps.Add(new { id, name, muted, icon = await AppIconAsync(id) });
        }
        return new { on = s.WinNotify, system = WinNotifyWatcher.WindowsNotificationsOn, available = WinNotifyWatcher.Available, apps };
    }

    /// <summary>
    /// Each call for a new track replaces lyricsKey, so only the latest lookup may push a result.
    /// </summary>
    private async void LookupLyrics(MediaWatcher.State st)
    {
        if (!st.Available || st.Title.Length == 0) return;
        string key = Lyrics.KeyOf(st.Title, st.Artist);
        // A repeated state for the same title and artist does nothing, so updates during one song
        // don't restart the lookup.
        if (key == lyricsKey) return;
        lyricsKey = key;
        lyricsNow = null;
        Dock.Push("lyrics", new { key, pending = true });
        // The 400 ms pause and the key check after the lookup mean that, when tracks change
        // quickly, only the last one's lyrics are shown.
        await Task.Delay(400);
        LyricsInfo found = await Lyrics.FindAsync(st.Title, st.Artist, media.CurrentTimeline.Dur);
        if (key != lyricsKey) return;
        lyricsNow = found;
        // A null result pushes the pending payload again rather than null.
        Dock.Push("lyrics", (object)found ?? new { key, pending = true });
    }

    private void OnUpdateReady(string version)
    {
        // The body depends on how the update arrives: already downloaded (unpackaged build, or
        // store update downloaded) or still to be fetched from the Microsoft Store. UpdateNotify
        // is passed along to DeliverUpdate.
        hub.DeliverUpdate(new Note
        {
            Source = "Welvavel",
            Kind = "update",
            Version = version,
            Title = L.N("Welvavel " + version + " hazır", "Welvavel " + version + " is ready"),
            Body = !AppPackage.IsPackaged || StoreUpdate.Downloaded
                ? L.N("Yeni sürüm indi. Welvavel sen bilgisayarı kullanmadığın bir anda kendini günceller; istersen şimdi yeniden başlatabilirsin.",
                      "The new version is downloaded. Welvavel updates itself while you're away from the computer, or you can restart now.")
                : L.N("Microsoft Store'da yeni sürüm var. İstersen şimdi güncelleyebilirsin; Welvavel kendini yeniden başlatır.",
                      "A new version is available in the Microsoft Store. You can update now; Welvavel restarts itself.")
        }, SettingsStore.Current.UpdateNotify);
    }

    private void CheckIdleUpdate()
    {
        // && binds tighter than ||, so the AutoUpdate setting only blocks the prompt when
        // SteamApi.Build is false. A pending update and not exiting are always required.
        if (!Updater.HasPending || !SettingsStore.Current.AutoUpdate && !SteamApi.Build || Exiting) return;
        // The same quiet-time rule holds for sync: long enough idle, no fullscreen or hidden game,
        // no recording, and no meeting.
        if (Native.IdleTime < IdleForUpdate || Dock.Fullscreen || Dock.FullscreenApp || Dock.GameHidden || recorder != null || arec != null || InMeeting) return;
        Dock.Push("idleUpdate", new { });
    }

    private void CheckIdleSync()
    {
        if (!CloudSync.RemotePending || !CloudSync.Enabled || Exiting || !CloudSync.MayRestart) return;
        if (Native.IdleTime < IdleForUpdate || Dock.Fullscreen || Dock.FullscreenApp || Dock.GameHidden || recorder != null || arec != null || InMeeting) return;
        Dock.Push("idleSync", new { });
    }

    /// <summary>
    /// Checks the conditions again at apply time, since the user may have come back after the
    /// prompt was pushed. Pending changes are flushed before relaunching, and exit is posted to the
    /// UI thread last.
    /// </summary>
    private bool ApplyIdleSync()
    {
        if (!CloudSync.RemotePending || !CloudSync.MayRestart || Native.IdleTime < IdleForUpdate || recorder != null || arec != null || Dock.GameHidden)
            return false;
        CloudSync.Restarting();
        CloudSync.Flush();
        Restarter.Relaunch("bulut: başka bilgisayardan değişiklik", false);
        Ui.Post(ExitApp);
        return true;
    }

    private bool ApplyIdleUpdate()
    {
        if (Native.IdleTime < IdleForUpdate || recorder != null || arec != null || Dock.GameHidden)
            return false;
        // ApplyPending gets a callback that posts ExitApp, and its result is returned as-is.
        return Updater.ApplyPending(() => Ui.Post(ExitApp), null);
    }

    private void CheckVersionChanged()
    {
        // Drops build metadata after '+', so "1.4.2+abc" becomes "1.4.2".
        string cur = Application.ProductVersion.Split('+')[0];
        WelvavelSettings s = SettingsStore.Current;
        if (s.LastVersion == cur) return;
        string from = s.LastVersion;
        // A first install has no stored version and FirstSeen of 0; then only the version is saved
        // and no note is shown.
        bool fresh = from.Length == 0 && s.FirstSeen == 0L;
        // newer holds when cur parses and the old value doesn't (e.g. empty) or is strictly lower.
        // A downgrade from 1.5 to 1.4 stores the version but shows no note.
        bool newer = Version.TryParse(cur, out Version now) && (!Version.TryParse(from, out Version before) || now > before);
        SettingsStore.Update(x => x.LastVersion = cur);
        Log.Write("güncelleme", fresh ? "ilk kurulum: " + cur : "sürüm değişti: " + (from.Length > 0 ? from : "?") + " → " + cur);
        if (fresh || !newer) return;
        // Runs OnUpdated from a later UI-thread message instead of inside this call.
        Task.Run(() => Ui.Post(() => OnUpdated(cur)));
    }

    private void OnUpdated(string version)
    {
        hub.DeliverUpdated(new Note
        {
            Source = "Welvavel",
            Kind = "updated",
            Title = L.N("Welvavel " + version + " sürümüne güncellendi", "Welvavel updated to " + version),
            Body = L.N("Yeni sürüm kuruldu; her şey kaldığı yerden devam ediyor.", "The new version is installed; everything picks up where you left off.")
        }, version);
    }

    /// <summary>
    /// The Rooms flavor opens its own window; otherwise the Dock opens the given panel, or its
    /// default when null.
    /// </summary>
    public void Open(string? panel = null)
    {
        if (Flavor.Rooms)
        {
            ShowRoomsWindow();
            return;
        }
        Dock.Push("open", new { panel });
    }

    public void OpenLink(string url)
    {
        // A link without a room part just opens the Dock.
        string room = InviteLink.RoomPart(url);
        if (room == null)
        {
            Open(null);
            return;
        }
        roomsBooted = true;
        RoomWindow window = RoomWindow.Ensure(this);
        // Shows the rooms window directly when it is the Rooms flavor or pinned; otherwise opens
        // the Dock's rooms panel. The invite is applied after it is shown.
        if (Flavor.Rooms || SettingsStore.Current.RoomPinned)
            window.ShowRooms(true);
        else
            Open("rooms");
        window.Invite(room);
    }

    public void OnClipboardUpdate()
    {
        // Restarting the timer on each update means a burst of clipboard changes fires the
        // clipClock handler only after the last one.
        clipClock.Stop();
        clipClock.Start();
    }

    private void CheckMeeting()
    {
        // Joining a Welvavel Rooms voice call counts as a meeting named "Welvavel" without asking
        // MeetingWatch; with MeetingMode off or while exiting the result is always null, which
        // ends any meeting.
        string app = SettingsStore.Current.MeetingMode && !Exiting
            ? (RoomWindow.InVoice ? "Welvavel" : MeetingWatch.Detect())
            : null;
        // With no change in meeting state, only the app name is refreshed; a null app keeps the
        // previous name.
        if ((app != null) == InMeeting)
        {
            meetingApp = app ?? meetingApp;
            return;
        }
        InMeeting = app != null;
        meetingApp = app;
        // On a change, capture hiding, voice pause, the Dock flag and the log are all updated
        // before the missed count is handled.
        ApplyCaptureAffinity();
        VoicePauseMeeting(InMeeting);
        Dock.Push("meeting", new { on = InMeeting, app });
        Log.Write("toplantı", InMeeting ? "başladı (" + app + "): bildirimler bekliyor" : "bitti");
        if (InMeeting)
        {
            // Saves the unseen count at the start so the count at the end shows what arrived
            // during the meeting.
            meetingMissedAt = hub.Unseen;
            return;
        }
        // Started with 3 unseen and ended with 7 gives 4, so one "away" note says 4 notifications
        // came in.
        int missed = hub.Unseen - meetingMissedAt;
        if (missed > 0)
        {
            hub.Deliver(new Note
            {
                Source = "Welvavel",
                Kind = "away",
                Title = L.N("Toplantı bitti", "The meeting is over"),
                Body = missed == 1
                    ? L.N("Toplantıdayken 1 bildirim geldi. Bildirimler'de duruyor.", "1 notification came in during the meeting. It's waiting in Notifications.")
                    : L.N($"Toplantıdayken {missed} bildirim geldi. Bildirimler'de duruyorlar.", $"{missed} notifications came in during the meeting. They're waiting in Notifications.")
            });
        }
    }

    private void ApplyCaptureAffinity()
    {
        // Stored in replayHid so other code can tell why capture was hidden.
        replayHid = replay != null && ReplayGame;
        WelvavelSettings s = SettingsStore.Current;
        // Capture is hidden while recording (unless RecShowWelvavel) or while a replay runs for a
        // game, during a meeting when MeetingHide is set, or whenever ScreenFilter is on; && binds
        // tighter than ||, so each clause stands alone.
        bool hide = !s.RecShowWelvavel && (recorder != null || replayHid) || InMeeting && s.MeetingHide || ScreenFilter.On;
        // 0x11: exclude the window from screen capture
        Native.SetWindowDisplayAffinity(Dock.Handle, hide ? 0x11u : 0u);
    }

    private async Task<bool> ClipPasteAsync(string id)
    {
        // The target window is read before copying, since focus changes during the paste.
        nint target = Dock.PasteTarget;
        if (!ClipHistory.Copy(id)) return false;
        // Returns false without pasting when there is no valid target other than the Dock or a
        // game is hidden. The clip has already been copied by then.
        if (target == IntPtr.Zero || target == Dock.Handle || !Native.IsWindow(target) || Dock.GameHidden) return false;
        Dock.ReleaseFocus(false);
        Native.ForceForeground(target);
        await Task.Delay(120);
        // The 120 ms pause lets the target take focus, and the wait lets held hotkey modifiers
        // come up so they don't mix with the Ctrl+V.
        await Native.WaitModifiersUp(1000);
        Native.SendCtrl('V');
        Log.Write("pano", "geçmişten yapıştırıldı");
        return true;
    }

    private async Task<bool> InsertTextAsync(string text)
    {
        // Only 1 to 64 characters are typed; empty or longer text returns false at once.
        if (text.Length == 0 || text.Length > 64) return false;
        nint target = Dock.PasteTarget;
        try
        {
            // Clipboard errors are ignored, since the text is typed in by TextShortcuts rather
            // than pasted.
            Clipboard.SetText(text);
        }
        catch
        {
        }
        if (target == IntPtr.Zero || target == Dock.Handle || !Native.IsWindow(target) || Dock.GameHidden) return false;
        Dock.ReleaseFocus(false);
        Native.ForceForeground(target);
        await Task.Delay(120);
        await Native.WaitModifiersUp(1000);
        TextShortcuts.TypeText(text);
        return true;
    }

    public void OpenChat()
    {
        Dock.Push("open", new { panel = "chat" });
    }

    public void OpenPalette()
    {
        // 0x12: Alt key
        if (Native.Down(0x12))
            Native.MaskAlt();
        Dock.Push("palette", new { });
    }

    private void UpdateTray()
    {
        int unseen = hub.Unseen;
        bool dnd = SettingsStore.Current.Dnd;
        // DND shows the sleep icon even when notifications are unseen; otherwise the badge appears
        // for any unseen count above zero.
        tray.Icon = dnd ? icons.Sleep : unseen > 0 ? icons.Badge : icons.Normal;
        tray.Text = dnd
            ? L.T("Welvavel — rahatsız etmeyin", "Welvavel — do not disturb")
            : unseen <= 0
                ? "Welvavel™"
                : L.T($"Welvavel™ — {unseen} kaçırılan bildirim", $"Welvavel™ — {unseen} missed notification{(unseen == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Both chats restart so replies use the new language, and the UI reload is posted to the UI
    /// thread.
    /// </summary>
    private void LanguageChanged()
    {
        UpdateTray();
        claude.NewChat();
        api.NewChat();
        Ui.Post(Dock.ReloadUi);
    }

    public void SetDnd(bool on)
    {
        // Returns when nothing changes, so there is no settings write, log entry or push.
        if (SettingsStore.Current.Dnd == on) return;
        SettingsStore.Update(s => s.Dnd = on);
        Log.Write("welvavel", "rahatsız etmeyin " + (on ? "açık" : "kapalı"));
        Dock.Push("settings", SettingsDto());
        UpdateTray();
    }

    private DialogResult ShowModal(CommonDialog dlg)
    {
        // The Dock is told a dialog is open for the whole modal call. The finally block clears the
        // flag even when ShowDialog throws.
        Dock.Push("dialog", new { open = true });
        try
        {
            return dlg.ShowDialog(Dock);
        }
        finally
        {
            Dock.Push("dialog", new { open = false });
        }
    }

    public void SetAlwaysOpen(bool on)
    {
        SettingsStore.Update(s => s.AlwaysOpen = on);
        Log.Write("welvavel", "sürekli açık " + (on ? "açık" : "kapalı"));
        Dock.Push("settings", SettingsDto());
    }

    public object SettingsSnapshot() => SettingsDto();

    public object SnapshotFor() => Snapshot();

    public void RoomNote(string room, string from, string text)
    {
        // A blank sender name drops the message.
        if (string.IsNullOrWhiteSpace(from)) return;
        if (Flavor.Rooms)
        {
            if (SettingsStore.Current.Dnd) return;
            string title = from + " · " + room;
            try
            {
                // Title is cut to 60 characters and text to 160, with an ellipsis. Empty text
                // becomes a single space, since NotifyIcon rejects an empty balloon text. Balloon
                // errors are ignored.
                tray.ShowBalloonTip(5000,
                    title.Length > 60 ? title.Substring(0, 60) + "…" : title,
                    text.Length > 160 ? text.Substring(0, 160) + "…" : text.Length > 0 ? text : " ",
                    ToolTipIcon.None);
            }
            catch
            {
            }
            return;
        }
        // Outside the Rooms flavor, the message goes into the missed list with a "rooms" action
        // instead of showing a balloon.
        hub.AddMissed(new Note
        {
            Source = "Welvavel Rooms",
            Kind = "room",
            Title = from + " · " + room,
            Body = text.Length > 160 ? text.Substring(0, 160) + "…" : text,
            ActionId = "rooms"
        });
    }

    public void RoomVoiceChanged()
    {
        if (Flavor.Rooms) return;
        Dock.Push("roomVoice", new { inVoice = RoomWindow.InVoice, room = RoomWindow.VoiceRoom });
        // Re-checks meetings, since being in a voice room counts as a meeting.
        CheckMeeting();
    }

    public void OpenExternal(string url)
    {
        // Only absolute http, https and mailto URIs are opened, through the shell's default
        // handler. A failure to launch is logged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return;
        if (uri.Scheme != "http" && uri.Scheme != "https" && uri.Scheme != "mailto") return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Write("link", e.Message);
        }
    }

    public object MonitorList()
    {
        // Marks the list entry whose Id matches the Dock's current monitor as selected.
        string selected = Dock.Monitor.Id;
        return Monitors.List().Select(m => new
        {
            id = m.Id,
            name = m.Name,
            index = m.Index,
            primary = m.Primary,
            size = $"{m.Bounds.Width}×{m.Bounds.Height}",
            selected = m.Id == selected
        }).ToList();
    }

    /// <summary>
    /// Flattens the current settings into one anonymous object for the Dock, named after each
    /// member. Null WeatherPlace and Nickname become "". Autostart, UiLanguage and Spoken are read
    /// live rather than from the settings.
    /// </summary>
    private object SettingsDto()
    {
        WelvavelSettings a = SettingsStore.Current;
        return new
        {
            a.Dnd, a.SoundOn, a.Volume, a.ClaudePath, a.AllowActions, a.AllowCommands, a.Personality, a.ChatMemoryMinutes,
            a.DanceWithMusic, a.MailNotify, a.CalendarRemindMinutes, a.MorningSummary, a.NotifySeconds, a.VoiceWake,
            a.VoiceSensitivity, a.VoiceLanguage, a.MissWhenAway, a.QuietInFullscreen, a.UpdateNotify, a.AlwaysOpen,
            a.DockPinned, a.NotesPending, a.UiLook, a.ClaudeStyle, a.HoverOpen, a.AltMode, a.GameMode, a.AutoGameMode,
            a.GpuShare, a.DrawFps, a.RestReminder, a.RestMinutes, a.HideDistance, a.UiZoom, a.Hotkey, a.HotkeyTextOn,
            a.HotkeyClipsOn, a.HotkeyPaletteOn, a.HotkeyZoomOn, a.HotkeyDrawOn, a.DrawInGames, a.AltDrag, a.AltMenu,
            a.Spotlight, a.Greeted, a.MonitorId, a.HiddenItems, a.DockOrder, a.FeatFolders, a.Apps,
            Autostart = Autostart.IsOn, a.Language, UiLanguage = L.Code, a.WinNotify, a.AutoUpdate, a.NotesFrom,
            a.ClipHistory, a.MeetingMode, a.MeetingHide, a.ConvPinned, a.SysItems, a.TempAlert, a.TempAlertCpu,
            a.TempAlertGpu, a.TidySuggest, a.TextShortcuts, a.QuickLook, a.WeatherFx, WeatherPlace = a.WeatherPlace ?? "",
            a.ScreenTime, a.WeeklySummary, Nickname = a.Nickname ?? "", a.MissYou, a.MissYouHours, Spoken = L.Spoken,
            a.AppColor, a.Costume, a.Birthday, a.DockSeconds, a.SpecialSounds, a.SoundPack, a.TimerAlarm, a.CrossClip,
            a.GameOverlay, a.OverlayOnlyGames, a.GameSummon, a.ReplayOn, a.ReplaySeconds, a.ReplayVoice, a.ReplayAlways,
            a.HotkeyReplayOn, a.FinTabOrder, a.FinTabHidden, a.OverlayItems, a.OverlayPos, a.OverlaySize, a.OverlayBg,
            a.OverlayLayout, a.HotkeyOverlayOn, a.HotkeyOverlayResetOn, a.HotkeyBenchOn, a.BenchSeconds, a.HotkeyFilterOn,
            a.HotkeyShotOn, a.HotkeyShotFullOn, a.RoomPinned, a.RoomSize, a.RoomW, a.RoomH, a.RoomOverlay,
            a.RoomOverlayGames, a.RoomOverlayPos, a.RoomOverlayDim, a.RoomNotify, a.RoomOpacity
        };
    }
}
