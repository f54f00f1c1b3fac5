using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

internal sealed partial class WelvavelContext
{
    // Opening a file, folder, program or address
    private LocalReply OpenTarget(string target)
    {
        if (target.Length == 0) return new LocalReply("", []);
        var path = Environment.ExpandEnvironmentVariables(target.Trim('"'));
        // Paths starting with shell: are opened directly even though File.Exists is false for
        // them.
        if (File.Exists(path) || path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
        {
            Apps.Open(path, "");
            var app = Apps.NameOf(path);
            return new LocalReply("", [L.T("✓ " + app + " açıldı", "✓ " + app + " opened")]);
        }
        if (Directory.Exists(path))
        {
            Process.Start("explorer.exe", "\"" + path + "\"");
            var folder = Path.GetFileName(path.TrimEnd('\\'));
            // GetFileName gives an empty string for a drive root such as C:\, so the full path is
            // shown instead.
            var shown = string.IsNullOrEmpty(folder) ? path : folder;
            return new LocalReply("", [L.T("✓ " + shown + " açıldı", "✓ " + shown + " opened")]);
        }
        if (Apps.LooksLikeProgram(target)) return OpenProgram(target);
        if (Regex.IsMatch(target, @"^https?://\S+$", RegexOptions.IgnoreCase))
        {
            OpenExternal(target);
            var host = new Uri(target).Host;
            return new LocalReply("", [L.T("✓ " + host + " açıldı", "✓ " + host + " opened")]);
        }
        var known = KnownFolder(KnownFolderKey(target.ToLower(L.Culture)) ?? "");
        // The known-folder path is passed back through OpenTarget, so it is opened by the folder
        // branch above.
        if (known != null && Directory.Exists(known)) return OpenTarget(known);
        return OpenByName(target.ToLower(L.Culture)) with { Play = null };
    }

    // filter — The "screen filter" that covers the whole screen
    /// <summary>Opens/closes from the hotkey; pushes state to the UI.</summary>
    public void FilterHotkey()
    {
        if (ScreenFilter.On) ScreenFilter.Stop("kısayol");
        else ScreenFilter.Start();
        FilterPush("hotkey");
    }
    /// <summary>State object that the UI expects.</summary>
    private object FilterState()
    {
        var s = SettingsStore.Current;
        return new
        {
            on = ScreenFilter.On,
            kind = ScreenFilter.Kind,
            paused = ScreenFilter.Paused,
            error = ScreenFilter.Error,
            gamePause = s.ScreenFilterGamePause,
            screens = ScreenFilter.Screens().Select(x => new { key = x.Info.Id, i = x.No, name = x.Info.Name, w = x.Info.Bounds.Width, h = x.Info.Bounds.Height, primary = x.Info.Primary, on = x.Included }),
            opts = ScreenFilter.Defs.ToDictionary(d => d.Kind, d => ScreenFilter.Options(d.Kind)),
        };
    }
    private void FilterPush(string ev = "state") => Ui.Post(() => Dock.Push("filter", new { ev, state = FilterState() }));
    /// <summary>"filter.set" — options + kind + screens + on/off. In one message.</summary>
    private object FilterSet(JsonElement a)
    {
        var s = SettingsStore.Current;
        var restart = false;
        // If "save" is missing it defaults to true; only an explicit false skips writing settings.
        var save = !Json.Has(a, "save") || Json.Bool(a, "save");
        if (Json.Has(a, "kind") && ScreenFilter.IsKind(Json.Str(a, "kind"))) s.ScreenFilterKind = Json.Str(a, "kind");
        if (Json.Has(a, "opts"))
        {
            var kind = ScreenFilter.Kind;
            // If the kind has no option map yet, an empty one is created and stored so the clamped
            // values below have somewhere to go.
            var d = s.ScreenFilterOpts.TryGetValue(kind, out var x) ? x : (s.ScreenFilterOpts[kind] = new());
            foreach (var p in Json.Obj(a, "opts").EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number && ScreenFilter.Clamp(kind, p.Name, p.Value.GetDouble()) is { } cv) d[p.Name] = cv;
        }
        // "reset" runs after "opts", so a message carrying both ends with the kind's options
        // removed.
        if (Json.Has(a, "reset")) s.ScreenFilterOpts.Remove(ScreenFilter.Kind);
        if (Json.Has(a, "screen"))
        {
            var id = Json.Str(a, "screen"); var off = s.ScreenFilterOff; var scr = ScreenFilter.Screens();
            if (Json.Bool(a, "screenOn")) off.RemoveAll(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
            else if (scr.Count(x => x.Included) > 1 && scr.Any(x => x.Info.Id == id && x.Included)) off.Add(id);
            restart = true;
        }
        if (Json.Has(a, "gamePause")) s.ScreenFilterGamePause = Json.Bool(a, "gamePause");
        if (save) SettingsStore.Update(_ => { });
        ScreenFilter.Refresh();
        if (Json.Has(a, "on"))
        {
            // Sync is needed only if screens changed while the filter is already on, because Start
            // applies the screen list itself.
            if (Json.Bool(a, "on")) { if (!ScreenFilter.On) ScreenFilter.Start(); else if (restart) ScreenFilter.Sync(); }
            else ScreenFilter.Stop("arayüz");
        }
        else if (restart) ScreenFilter.Sync();
        return FilterState();
    }

    // Screen filter — chat

    /// <summary>Turns the screen filter on/off and/or picks the type with a dumb word command (no AI, instant). Returns null if it wasn't understood.</summary>
    private LocalReply? TryFilter(string raw)
    {
        // The Turkish capital İ becomes i so lowercase-style patterns match Turkish input.
        var t = Regex.Replace(raw.Trim(), @"^(hey\s+)?welvavel[,\s]+", "", RegexOptions.IgnoreCase).Trim().TrimEnd('.', '!', '?').Replace('İ', 'i');
        // Input longer than 80 characters is treated as a sentence, not a command.
        if (t.Length == 0 || t.Length > 80) return null;
        var named = FilterNames.FirstOrDefault(f => f.rx.IsMatch(t)).name;
        var generic = FilterWords.IsMatch(t);
        var off = FilterOff.IsMatch(t);
        // With no named filter, an off command needs a filter word and an on command a
        // screen-filter phrase. With a name, a generic filter word or one of four distinctive
        // names is enough.
        var trips = named == null
            ? (off ? Regex.IsMatch(t, @"\b(filtre\w*|filter\w*|filtro\w*|фильтр\w*)\b|フィルター|필터|滤镜", RegexOptions.IgnoreCase) : ScreenFilterWords.IsMatch(t))
            : generic || named is "crt" or "vhs" or "handheld" or "night";
        if (!trips) return null;
        // Turning on needs an explicit on-word; turning off does not.
        if (!off && !FilterOnWords.IsMatch(t)) return null;
        return Ui.Send(() =>
        {
            if (off)
            {
                if (!ScreenFilter.On) return new(L.T("Ekran filtresi zaten kapalı.", "The screen filter is already off."), []);
                ScreenFilter.Stop("sohbet"); return new LocalReply(L.T("Ekran filtresini kapattım.", "I turned the screen filter off."), []);
            }
            if (named != null) SettingsStore.Update(s => s.ScreenFilterKind = named);
            ScreenFilter.Start();
            var hk = Dock.HotkeyNow("filter");
            var reply = "📺 " + L.T("Ekran filtresini açtım. Ayarları Eğlenceli özellikler'de.", "I turned the screen filter on. Its settings are in Fun Features.");
            if (hk != null) reply += " " + L.T("Kapatma kısayolu:", "Shortcut to turn it off:") + " " + Hotkeys.Label(hk);
            return new LocalReply(reply, [], Nav: "fun");
        });
    }

    // Screen time

    // "How long did I sit at my computer?" "What did I do the most this week?" — answered from the ScreenTime log.
    private static LocalReply? TryScreenTime(string raw)
    {
        var t = Regex.Replace(raw.Trim(), @"^(hey |welvavel[, ]+)+", "", RegexOptions.IgnoreCase).Trim().TrimEnd('.', '!', '?');
        if (!ScreenAskRx.IsMatch(t)) return null;
        // Without Premium the reply is empty and points to the stats page.
        if (!Premium.Active) return new("", [], null, null, "stats");
        bool week = Regex.IsMatch(t, @"hafta|week", RegexOptions.IgnoreCase);
        var (total, top, tourCount, tourSec, _) = ScreenTime.Totals(week ? 7 : 1);
        if (!SettingsStore.Current.ScreenTime) return new(L.T("Ekran süresi kaydı kapalı; Ayarlar → Ekran süresi'nden açabilirsin.", "Screen time tracking is off; you can turn it on in Settings → Screen time."), [], "settings", "screentime");
        if (total < 60) return new(L.T("Henüz yeterince kayıt yok; biraz sonra yine sor.", "There isn't enough data yet; ask again a bit later."), [], Nav: "stats");
        var list = string.Join(", ", top.Select(x => x.label + " " + ScreenTime.Dur(x.sec)));
        var r = week ? L.T($"Bu hafta {ScreenTime.Dur(total, false)} bilgisayardaydın. En çok: {list}.", $"You spent {ScreenTime.Dur(total, false)} at your computer this week. Most used: {list}.")
                     : L.T($"Bugün {ScreenTime.Dur(total, false)} bilgisayardaydın. En çok: {list}.", $"You spent {ScreenTime.Dur(total, false)} at your computer today. Most used: {list}.");
        // tourSec is multiplied by 60 before Dur, which takes seconds elsewhere here.
        if (tourCount > 0) r += " " + L.T($"Odak turları: {tourCount} ({ScreenTime.Dur(tourSec * 60)}).", $"Focus sessions: {tourCount} ({ScreenTime.Dur(tourSec * 60)}).");
        return new LocalReply(r, [], Nav: "stats");
    }

    // Weekly summary

    private void CheckWeekly()
    {
        var s = SettingsStore.Current;
        // This runs only on Sunday from 18:00 on, with screen time tracking and the weekly summary
        // both on.
        if (!ScreenTime.On || !s.WeeklySummary || DateTime.Today.DayOfWeek != DayOfWeek.Sunday || DateTime.Now.Hour < 18) return;
        // The date key limits the summary to once per Sunday.
        var key = DateTime.Today.ToString("yyyy-MM-dd"); if (s.WeeklyDate == key) return;
        // The summary is held back while the user has been idle over a minute, is in
        // do-not-disturb, fullscreen or a meeting. A later call retries.
        if (Native.IdleTime > TimeSpan.FromMinutes(1) || s.Dnd || Dock.Fullscreen || InMeeting) return;
        // The date is marked before the totals check, so a week under 10 minutes (600) is skipped
        // rather than retried all evening.
        SettingsStore.Update(x => x.WeeklyDate = key);
        var (total, top, tourCount, tourSec, days) = ScreenTime.Totals(7);
        if (total < 600) return;
        var lines = new List<string>
        {
            L.N($"Bu hafta {ScreenTime.Dur(total, true)} bilgisayardaydın (günde ortalama {ScreenTime.Dur(total / Math.Max(1, days), true)}).", $"You spent {ScreenTime.Dur(total, true)} at your computer this week ({ScreenTime.Dur(total / Math.Max(1, days), true)} a day on average)."),
            L.N("En çok: " + string.Join(", ", top.Select(x => x.label + " " + ScreenTime.Dur(x.sec, true))) + ".", "Most used: " + string.Join(", ", top.Select(x => x.label + " " + ScreenTime.Dur(x.sec, true))) + "."),
        };
        if (tourCount > 0) lines.Add(L.N($"Odak turları: {tourCount} ({ScreenTime.Dur(tourSec * 60, true)}).", $"Focus sessions: {tourCount} ({ScreenTime.Dur(tourSec * 60, true)})."));
        // "This week" is today plus the 6 days before. The previous week is days −13 to −7. Dates
        // compare as ordinal yyyy-MM-dd strings.
        var from = DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd");
        var prevFrom = DateTime.Today.AddDays(-13).ToString("yyyy-MM-dd");
        var db = Finance.Data.Items.Where(m => m.Type == "out").ToList();
        var spent = db.Where(m => string.CompareOrdinal(m.Date, from) >= 0).Sum(m => m.Amount);
        var prev = db.Where(m => string.CompareOrdinal(m.Date, prevFrom) >= 0 && string.CompareOrdinal(m.Date, from) < 0).Sum(m => m.Amount);
        if (spent > 0)
        {
            string money = L.N("Bu haftaki harcaman: " + Finance.Fmt(spent) + ".", "Spent this week: " + Finance.Fmt(spent) + ".");
            if (prev > 0)
            {
                // The percentage change is measured against last week. For example 120 after 100
                // is 20% more. A change under 5% is shown as a plain total.
                int pct = (int)Math.Round(Math.Abs(spent - prev) / prev * 100);
                if (pct >= 5) money = spent > prev ? L.N($"Bu haftaki harcaman: {Finance.Fmt(spent)} (geçen haftadan %{pct} fazla).", $"Spent this week: {Finance.Fmt(spent)} ({pct}% more than last week).") : L.N($"Bu haftaki harcaman: {Finance.Fmt(spent)} (geçen haftadan %{pct} az).", $"Spent this week: {Finance.Fmt(spent)} ({pct}% less than last week).");
            }
            lines.Add(money);
        }
        var done = Todos.DoneSince(Time.Now - 7 * 86400);
        if (done > 0) lines.Add(L.N($"Biten işler: {done}.", $"Tasks done: {done}."));
        hub.Deliver(new() { Source = "Welvavel", Kind = "weekly", Title = L.N("Haftan nasıl geçti?", "How was your week?"), Body = string.Join("\n", lines) });
        Log.Write("ekran süresi", "haftalık özet söylendi");
    }

        // DalriFen — checked in the background every 6 hours; a new version is announced once.
        // Nothing updates on its own.
        private void SensorsUpdateSetup()
        {
            // The first tick runs at the clock's initial interval. Every later tick runs every 6
            // hours (21,600,000 ms).
            sensorsClock.Tick += async (_, _) => { sensorsClock.Interval = 6 * 3600_000; await SensorsUpdateCheck(); };
            sensorsClock.Start();
        }
        private async Task SensorsUpdateCheck()
        {
            // The flag stops overlapping checks when a tick fires during a slow check. The finally
            // always clears it.
            if (sensorsChecking || !SensorHelper.Installed) return;
            sensorsChecking = true;
            try
            {
                try
                {
                    await SensorHelper.CheckLatestAsync(false);
                    if (!SensorHelper.Outdated || SensorHelper.Latest is not { } latest) return;
                    var ver = latest.ToString(3);
                    // The announced version is saved before delivering, so each version is
                    // announced at most once even if delivery fails.
                    if (SettingsStore.Current.SensorsTold == ver) return;
                    SettingsStore.Update(s => s.SensorsTold = ver);
                    Log.Write("sıcaklık", "yardımcının yeni sürümü var: " + SensorHelper.InstalledVersion?.ToString(3) + " → " + ver);
                    hub.Deliver(new() { Source = "DalriFen", Kind = "sensors",
                        Title = L.N("DalriFen'ın yeni sürümü çıktı", "A new version of DalriFen is out"),
                        Body = (SensorHelper.Available
                            ? L.N("Sıcaklığı ve oyunların FPS'ini okuyan yardımcı güncellenebilir; Windows bir kez yönetici onayı ister.", "The helper that reads temperatures and game FPS can be updated; Windows asks for admin approval once.")
                            : L.N("Sıcaklığı ve oyunların FPS'ini okuyan yardımcının yenisi updates.example'da. Güncelle'ye basınca kurulum dosyası iner; onu çalıştırman yeter.", "A newer version of the helper that reads temperatures and game FPS is on updates.example. Press Update to download the installer, then run it.")) });
                }
                catch (Exception e) { Log.Write("sıcaklık", "yardımcının sürümüne bakılamadı: " + e.Message); }
            }
            finally { sensorsChecking = false; }
        }

        // Spotify focus — starting a song can bring Spotify to the foreground. Save the foreground window before opening it, then give it back.
        /// <summary>If one of our own windows is in front, locks foreground changes while the song opens. Returns that window and whether it was locked.</summary>
        private static (IntPtr was, bool hold) FocusHold()
        {
            var was = GetForegroundWindow();
            // With no foreground window there is nothing to restore and nothing is locked.
            if (was == IntPtr.Zero) return (was, false);
            GetWindowThreadProcessId(was, out var pid);
            var mine = (int)pid == Environment.ProcessId;
            // Foreground changes are locked only when our own process owns the front window.
            // Another app's window is left alone.
            if (mine) LockSetForegroundWindow(1 /*LSFW_LOCK*/);
            return (was, mine);
        }
        /// <summary>Unlocks if we locked; if Spotify took the foreground, gives it back to the saved window.</summary>
        private static void FocusBack((IntPtr was, bool hold) f)
        {
            try
            {
                if (f.hold) LockSetForegroundWindow(2 /*LSFW_UNLOCK*/);
                var now = GetForegroundWindow();
                // Nothing is done if the saved window is already in front or no longer exists.
                if (f.was == IntPtr.Zero || now == f.was || !IsWindow(f.was)) return;
                // Only take the foreground back from Spotify, never from an app the user switched to.
                var tid = GetWindowThreadProcessId(now, out var pid);
                try { using var p = Process.GetProcessById((int)pid); if (!p.ProcessName.Equals("Spotify", StringComparison.OrdinalIgnoreCase)) return; } catch { return; }
                // Attaching to the foreground window's input thread lets SetForegroundWindow succeed; detached right after.
                var me = GetCurrentThreadId();
                // No attach is made to our own thread or a zero thread id. The false detach runs
                // only if the attach succeeded.
                var attached = tid != 0 && tid != me && AttachThreadInput(me, tid, true);
                try { SetForegroundWindow(f.was); }
                finally { if (attached) AttachThreadInput(me, tid, false); }
            }
            catch { }
        }

        /// <summary>Is Spotify running with a main window?</summary>
        private static bool SpotifyRunning() => Process.GetProcessesByName("Spotify").Any(p => { using (p) return p.MainWindowHandle != IntPtr.Zero; });
        /// <summary>Is there a Spotify app on the device?</summary>
        public bool SpotifyAppHere()
        {
            try { return SpotifyRunning() || Apps.FindByName("spotify") != null; }
            catch { return false; }
        }
        /// <summary>Remembers the title → track id link so it is found again without a search.</summary>
        public void SpotifyRemember(string title, string artist, string id)
        {
            // Ids that are not exactly 22 characters are not stored, and untitled entries are
            // skipped. The \x01 separator keeps title and artist from running together in the key.
            if (title.Length == 0 || id.Length != 22) return;
            lock (spIds)
            {
                // At over 500 entries the whole map is dropped rather than trimmed one by one.
                if (spIds.Count > 500) spIds.Clear();   // Keeps the map small.
                spIds[title + "\x01" + artist] = id;
            }
        }
        /// <summary>Finds the track id of a title/artist — from memory, otherwise by a search. A miss is remembered for 60 seconds.</summary>
        public async Task<string?> SpotifyIdAsync(string title, string artist)
        {
            if (title.Length == 0) return null;
            var key = title + "\x01" + artist;
            string? id;
            lock (spIds) spIds.TryGetValue(key, out id);
            if (id != null) return id;
            // A recent miss for the same key returns null for 60 seconds without searching again.
            // Only the last missed key is kept.
            if (spMissKey == key && Environment.TickCount64 - spMissAt < 60000) return null;
            await spIdGate.WaitAsync();
            try
            {
                // The cache and the miss are checked again under the gate, because a caller that
                // waited may find the id another caller just stored.
                lock (spIds) spIds.TryGetValue(key, out id);
                if (id != null) return id;
                if (spMissKey == key && Environment.TickCount64 - spMissAt < 60000) return null;
                var t0 = Environment.TickCount64;
                id = await SpotifyTrackAsync((artist + " " + title).Trim(), title);
                if (Environment.TickCount64 - t0 > 5000) Log.Write("spotify", $"birlikte dinle (yerel): şarkı kimliği {(Environment.TickCount64 - t0) / 1000.0:0.0} sn'de bulundu");
                if (id == null) { spMissKey = key; spMissAt = Environment.TickCount64; return null; }
                SpotifyRemember(title, artist, id);
                return id;
            }
            finally { spIdGate.Release(); }
        }
        /// <summary>The song Spotify is playing now, with its track id and position.</summary>
        public async Task<object?> SpotifyLocalNowAsync()
        {
            var st0 = media.Current;
            if (!st0.Available || st0.App != "Spotify" || st0.Title.Length <= 0)
                return SpotifyAppHere() ? new { unknown = "" } : null;
            var key = st0.Title + "\x01" + st0.Artist;
            var id = await SpotifyIdAsync(st0.Title, st0.Artist);
            var st = media.Current;
            // The id search can take seconds, so the song is read again after it. If the title or
            // artist differs from the key taken before the search, the id belongs to the earlier
            // song.
            if (st.Title + "\x01" + st.Artist != key) return new { retry = true };   // The song changed during the search — its reply is wrong/late, don't send it.
            if (id == null) return new { unknown = "" };   // Spotify is playing but the track id wasn't found.
            var tl = media.CurrentTimeline;
            // The timeline position is only as fresh as its At stamp (Unix ms). While playing, the
            // time since then is added. For example Pos 40 s with At 3000 ms ago gives 43 s. A
            // negative gap counts as zero.
            var pos = tl.Pos + (st.Playing && tl.At > 0 ? Math.Max(0, (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - tl.At) / 1000.0) : 0);
            // The extrapolated position is capped at the track length so it never runs past the
            // end.
            if (tl.Dur > 0) pos = Math.Min(pos, tl.Dur);
            return new { uri = "spotify:track:" + id, ms = (long)(pos * 1000), playing = st.Playing, dur = (long)(tl.Dur * 1000), title = st.Title, artist = st.Artist, context = "", contextName = "" };
        }
        /// <summary>Follows the host's song in the local Spotify app: plays/pauses, starts a different song and corrects the position. null → the local app can't follow; the caller decides.</summary>
        public async Task<string?> SpotifyFollowAsync(string uri, long ms, bool play, string name, string artist)
        {
            if (!uri.StartsWith("spotify:track:") || uri.Length != 36 || !SpotifyAppHere()) return null;
            var id = uri.Substring(14);
            // Waiting at most 20 seconds keeps a stuck follow from piling up callers; on timeout
            // it reports "ok" so the caller does not fall back while another follow is still in
            // progress.
            if (!await spFollowGate.WaitAsync(TimeSpan.FromSeconds(20))) return "ok";
            try
            {
                var st = media.Current;
                var sameSong = st.Available && st.App == "Spotify" && st.Title.Length > 0;
                // A title/artist match counts as the same song. So does the id this method last
                // followed while Spotify still shows the title it recorded, in case the host's
                // name does not match the local title.
                if (sameSong && (name.Length > 0 && SameText(st.Title, name) && (artist.Length == 0 || st.Artist.Length == 0 || SameText(st.Artist, artist))
                    || spFollowId == id && st.Title == spFollowTitle))
                {
                    // Same song → only play/pause and position are synced; nothing is done if already in sync.
                    spFollowId = id; spFollowTitle = st.Title;
                    if (st.Playing != play) { await media.Control(play ? "play" : "pause"); st = media.Current; }
                    var tl = media.CurrentTimeline;
                    if (tl.Dur > 0 && tl.At > 0)
                    {
                        var cur = tl.Pos + (st.Playing ? Math.Max(0, (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - tl.At) / 1000.0) : 0);
                        var want = ms / 1000.0;
                        // A drift of 2.5 s or less is left alone to avoid seeking on small timing
                        // noise. No seek is made into the last 2 seconds, where it would end the
                        // track.
                        if (Math.Abs(cur - want) > 2.5 && want < tl.Dur - 2) await media.Control("seek", want);
                    }
                    return "ok";
                }
                // On a different song with play=false nothing new is started; at most the local
                // song is paused.
                if (!play)
                {
                    if (sameSong && st.Playing) await media.Control("pause");   // The host paused: pause ours too.
                    return "ok";
                }
                // A different song: start it in the app and keep the foreground where it was.
                var before = sameSong ? st.Title + "\x01" + st.Artist : "";
                var t0 = Environment.TickCount64;
                var focus = FocusHold();
                try
                {
                    await SpotifyPlayAsync(id);
                    var hit = media.Current;
                    // Polls for up to 80 × 150 ms, about 12 s, until Spotify plays a title
                    // different from the one before.
                    for (int i = 0; i < 80; i++)
                    {
                        hit = media.Current;
                        if (hit.Available && hit.App == "Spotify" && hit.Playing && hit.Title.Length > 0 && hit.Title + "\x01" + hit.Artist != before) break;
                        await Task.Delay(150);
                    }
                    if (!hit.Available || hit.App != "Spotify" || !hit.Playing)
                    {
                        // Spotify didn't start it; open the link through the shell and wait a little longer.
                        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                        // A second, shorter wait of 40 × 150 ms, about 6 s. Here any playing song
                        // counts, since the shell launch may replay the same track.
                        for (int i = 0; i < 40; i++)
                        {
                            hit = media.Current;
                            if (hit.Available && hit.App == "Spotify" && hit.Playing) break;
                            await Task.Delay(150);
                        }
                        if (!hit.Available || hit.App != "Spotify" || !hit.Playing)
                        {
                            // Spotify still isn't playing: "nochange" lets the caller fall back.
                            Log.Write("spotify", "birlikte dinle (yerel): Spotify şarkıyı başlatmadı");
                            return "nochange";
                        }
                    }
                    spFollowId = id; spFollowTitle = hit.Title;
                    // The host's position is moved forward by the time spent starting the song.
                    // For example ms 30000 with 4000 ms elapsed seeks to 34 s.
                    var want = (ms + (Environment.TickCount64 - t0)) / 1000.0;
                    var dur = media.CurrentTimeline.Dur;
                    // Seeks of 3 s or less are skipped. So is the last 2 seconds when the length
                    // is known; with no known length the seek still happens.
                    if (want > 3 && (dur <= 0 || want < dur - 2)) await media.Control("seek", want);
                    Log.Write("spotify", $"birlikte dinle (yerel): şarkı başlatıldı ({(Environment.TickCount64 - t0) / 1000.0:0.0} sn)");
                    return "play";
                }
                finally
                {
                    // This runs on every path out of the start attempt, including "nochange" and
                    // exceptions, so the foreground lock is always released.
                    await Task.Delay(350);                    // Give Spotify a moment to take the foreground before handing it back.
                    FocusBack(focus);
                }
            }
            catch (Exception e) { Log.Write("spotify", "birlikte dinle (yerel): " + e.Message); return null; }
            finally { spFollowGate.Release(); }
        }

        // ---------------- Spotify (web oturumu) ve Deezer araması ----------------
        /// <summary>Spotify's web search page for a query, track tab; SpotifyLinks and SpotifyRows read it.</summary>
        private static string SpotifySearchPage(string q) => "https://open.spotify.com/search/" + Uri.EscapeDataString(q) + "/tracks";
        /// <summary>The track id for a query from the signed-in web player's search; a result whose title equals
        /// <paramref name="title"/> wins, else the first. Null when nothing came back within 15 s.</summary>
        private async Task<string?> SpotifyTrackAsync(string query, string title)
        {
            try
            {
                var raw = await WebScrape.RunAsync(Dock, SpotifySearchPage(query), SpotifyLinks, TimeSpan.FromSeconds(15), false);
                if (raw is null) return null;
                using var doc = JsonDocument.Parse(raw);
                var links = doc.RootElement.EnumerateArray().Select(x => (id: Json.Str(x, "id"), t: Json.Str(x, "t"))).Where(x => x.id.Length == 22).ToList();
                return links.FirstOrDefault(x => SameText(x.t, title)).id ?? links.FirstOrDefault().id;
            }
            catch (Exception e) { Log.Write("spotify", "şarkı aranamadı: " + e.Message); return null; }
        }
        /// <summary>Plays a track on the user's Spotify device through the web session; if that fails the
        /// spotify: link goes to the shell, which hands it to the app.</summary>
        private async Task SpotifyPlayAsync(string id)
        {
            var uri = "spotify:track:" + id;
            if (await SpotifyWeb.PlayAsync(Dock, null, uri)) return;
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        /// <summary>Up to 10 songs from the web player's track search (SpotifyRows), as music panel rows.</summary>
        private async Task<List<Song>> SpotifySearchAsync(string q)
        {
            try
            {
                var raw = await WebScrape.RunAsync(Dock, SpotifySearchPage(q), SpotifyRows, TimeSpan.FromSeconds(15), false);
                if (raw is null) return new();
                using var doc = JsonDocument.Parse(raw);
                return doc.RootElement.EnumerateArray().Select(x =>
                {
                    // "3:45" → 225 seconds; an unreadable duration is 0.
                    var d = Json.Str(x, "dur").Split(':');
                    int secs = d.Length == 2 && int.TryParse(d[0], out var mm) && int.TryParse(d[1], out var ss) ? mm * 60 + ss : 0;
                    return new Song(Json.Str(x, "title"), Json.Str(x, "artist"), Json.Str(x, "album"), Json.Str(x, "img"), secs, "spotify:track:" + Json.Str(x, "id"));
                }).Where(x => x.Title.Length > 0).ToList();
            }
            catch (Exception e) { Log.Write("spotify", "arama yapılamadı: " + e.Message); return new(); }
        }
        /// <summary>Deezer's public search API: the first track's id for a query, or null. WELVAVEL_DEEZER_URL
        /// replaces https://api.deezer.com/ (e.g. a local test server).</summary>
        private static async Task<string?> DeezerTrackAsync(string q)
        {
            var api = Environment.GetEnvironmentVariable("WELVAVEL_DEEZER_URL") is { Length: > 0 } u ? u.TrimEnd('/') + "/" : "https://api.deezer.com/";
            try
            {
                using var doc = JsonDocument.Parse(await musicHttp.GetStringAsync(api + "search?limit=1&q=" + Uri.EscapeDataString(q)));
                return AiCatalog.EnumerateArrayOrEmpty(Json.Obj(doc.RootElement, "data")).FirstOrDefault() is { ValueKind: JsonValueKind.Object } t
                    && Json.Obj(t, "id") is { ValueKind: JsonValueKind.Number } id ? id.GetInt64().ToString() : null;
            }
            catch (Exception e) { Log.Write("müzik", "Deezer'da aranamadı: " + e.Message); return null; }
        }
}
