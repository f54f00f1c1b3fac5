using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Welvavel;

/// <summary>
/// A timed reminder. Due is in Unix seconds and is compared against Time.Now on every tick.
/// </summary>
internal sealed class Reminder
{
    /// <summary>
    /// The Id is 10 hex characters taken from a new Guid.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public long Due { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>
/// Missed-notification center: notes the user couldn't see when they arrived (away from the desk,
/// a fullscreen app in front, do-not-disturb on) land here and stay until dismissed by hand.
/// Backed by missed.json, note-icons.json and reminders.json. Also schedules reminders.
/// </summary>
internal sealed class NotifyHub : IDisposable
{
    const string MissedFile = "missed.json", IconsFile = "note-icons.json", RemindersFile = "reminders.json";

    public List<Note> Missed { get; } = Store.Load<List<Note>>(MissedFile);
    /// <summary>İkon anahtarı → ikon data-url; deduplikasyon: aynı ikon bir kez saklanır, notlar anahtarıyla başvurur.</summary>
    public Dictionary<string, string> Icons { get; } = Store.Load<Dictionary<string, string>>(IconsFile);
    public List<Reminder> Reminders { get; } = Store.Load<List<Reminder>>(RemindersFile);
    public int Unseen => Missed.Count(n => !n.Seen);

    /// <summary>A note to put on screen right now.</summary>
    public event Action<Note>? Show;
    /// <summary>Missed list changed — the chat needs to redraw its badge and panel.</summary>
    public event Action? MissedChanged;
    /// <summary>A note was added to the list. The string is the icon payload, sent only the first
    /// time that icon is stored; otherwise null.</summary>
    public event Action<Note, string?>? Added;
    public event Action<string>? Removed;   // dismissed id

    /// <summary>One-second clock: delivers due reminders and notices the user coming back.</summary>
    readonly System.Windows.Forms.Timer clock = new() { Interval = 1000 };

    public void Start()
    {
        var tidy = false;
        // Notes saved with inline icon data are moved to the keyed icon store. tidy makes sure
        // both files are rewritten only when something changed.
        foreach (var n in Missed.Where(n => n.Icon is { Length: > 0 }))   // split icon data away from existing notes
        {
            n.IconKey = KeepIcon(n.Icon);
            n.Icon = null;
            tidy = true;
        }
        // Update offers that are no longer newer than the running version are dropped at startup.
        // So are offers whose version string does not parse.
        tidy |= Missed.RemoveAll(n => n.Kind == "update" && !Newer(n.Version)) > 0;
        if (tidy) { Store.Save(MissedFile, Missed); Store.Save(IconsFile, Icons); }
        clock.Tick += (_, _) => Tick();
        clock.Start();
    }

    /// <summary>Away summaries keep their own little corner — they never pile into the list.</summary>
    static bool Summary(Note n) => n.Kind is "away" or "awayupdate";

    /// <summary>Update availability is a pinned row: it can't be dismissed by hand.</summary>
    static bool Pinned(Note n) => n.Kind == "update";
    static bool Newer(string? version)
        => System.Version.TryParse(version, out var v) && System.Version.TryParse(Updater.CurrentVersion, out var cur) && v > cur;

    /// <summary>
    /// When this says no (do-not-disturb or a fullscreen app in front), the note waits in
    /// Notifications instead of appearing over the user's work.
    /// </summary>
    public Func<bool>? CanShowNow;
    public void Deliver(Note n)
    {
        // İsteğe bağlı: kullanıcı bilgisayar başında değilken (idle > 3 dk) gelen bildirimler doğrudan Bildirimler'e düşsün.
        var awayFromDesk = SettingsStore.Current.MissWhenAway && Native.IdleTime > TimeSpan.FromMinutes(3);
        if (CanShowNow?.Invoke() == false || awayFromDesk)
        {
            // When a summary note can't be shown, it is discarded rather than kept.
            if (Summary(n)) return;   // goodbyes etc. belong to the chat alone
            Log.Write("bildirim", $"Bildirimler'e düştü ({(awayFromDesk ? "bilgisayar başında değil" : SettingsStore.Current.Dnd ? "rahatsız etmeyin açık" : "tam ekran uygulama açık")}): {n.Title}");
            AddMissed(n);
            if (awayFromDesk) awayMissed++;   // counted toward the "you missed N" line on return
            return;
        }
        Show?.Invoke(n);
        if (!Summary(n)) Add(n, seen: true);
    }

    /// <summary>
    /// Announces that the app has updated itself. At the desk it is delivered like any note;
    /// while away it goes into Notifications and the version is remembered for the welcome-back line.
    /// </summary>
    public void DeliverUpdated(Note n, string version)
    {
        // This path checks only the idle time, not the MissWhenAway setting or CanShowNow. Deliver
        // applies those checks when the user is at the desk.
        if (Native.IdleTime <= TimeSpan.FromMinutes(3)) { Deliver(n); return; }
        Log.Write("bildirim", $"Bildirimler'e düştü (bilgisayar başında değil): {n.Title}");
        AddMissed(n);
        awayUpdate = version;   // folded into the comeback note
    }

    /// <summary>
    /// "Yeni sürüm hazır" bildirimi: önceki güncelleme teklifleri kaldırılır; <paramref name="live"/>
    /// açıksa normal yoldan gösterilir, değilse yalnızca Bildirimler'e yazılır.
    /// </summary>
    public void DeliverUpdate(Note n, bool live)
    {
        // ToList is needed because Remove edits Missed during the loop. Only one update offer is
        // ever kept.
        foreach (var old in Missed.Where(Pinned).ToList()) Remove(old);   // only the newest offer
        if (live) { Deliver(n); return; }
        Log.Write("bildirim", $"güncelleme bildirimleri kapalı, yalnızca Bildirimler'e yazıldı: {n.Title}");
        AddMissed(n);
    }

    public void AddMissed(Note n) => Add(n, seen: false);

    void Add(Note n, bool seen)
    {
        n.Seen = seen;
        string? fresh = null;
        if (n.Icon is { Length: > 0 } icon)
        {
            int before = Icons.Count;
            n.IconKey = KeepIcon(icon);
            // TryAdd in KeepIcon changes the count only when the key was new. That is why the
            // payload goes out through Added just once per icon, and why the icon file is
            // rewritten only then.
            if (Icons.Count != before) { fresh = icon; Store.Save(IconsFile, Icons); }   // new icon → send once
            n.Icon = null;   // data stays in the icon store; notes carry only the key
        }
        // Newest notes go first.
        Missed.Insert(0, n);
        Store.Save(MissedFile, Missed);
        Added?.Invoke(n, fresh);
        MissedChanged?.Invoke();
    }

    /// <summary>İkon içeriğini SHA1 ile anahtarlar (16 hex) ve ikon deposunda gerekirse ekler; aynı ikon tekrar eklenmez.</summary>
    string KeepIcon(string icon)
    {
        // The key is the first 16 of SHA1's 40 hex characters, so 64 bits of the hash. Identical
        // icon strings always get the same key, which is what lets many notes share one stored
        // icon.
        var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(icon)))[..16];
        Icons.TryAdd(key, icon);
        return key;
    }

    /// <summary>
    /// Unknown ids and pinned update offers are ignored.
    /// </summary>
    public void Dismiss(string id)
    {
        var n = Missed.FirstOrDefault(n => n.Id == id);
        if (n is null || Pinned(n)) return;   // the update offer can't be dismissed by hand
        Remove(n);
    }

    void Remove(Note gone)
    {
        var id = gone.Id;
        Missed.Remove(gone);
        Store.Save(MissedFile, Missed);
        // An icon is dropped only when no remaining note refers to its key. Shared icons survive
        // until their last note goes.
        if (gone.IconKey is { } key && !Missed.Any(n => n.IconKey == key) && Icons.Remove(key))
            Store.Save(IconsFile, Icons);   // no surviving note shows this icon → drop it
        Removed?.Invoke(id);
        MissedChanged?.Invoke();
    }

    public void DismissAll()
    {
        // "Temizle" clears what's there; the update offer stays
        if (Missed.RemoveAll(n => !Pinned(n)) == 0) return;
        // A bulk removal can leave many keys without a note, so every key is checked against what
        // remains. ToList is needed because Icons changes while the loop runs.
        foreach (var orphan in Icons.Keys.Where(k => !Missed.Any(n => n.IconKey == k)).ToList())
            Icons.Remove(orphan);
        Store.Save(MissedFile, Missed);
        Store.Save(IconsFile, Icons);
        MissedChanged?.Invoke();
    }

    public void MarkSeen()
    {
        // Nothing is saved or redrawn when every note is already seen, and that includes an empty
        // list.
        if (Missed.All(n => n.Seen)) return;
        foreach (var n in Missed) n.Seen = true;
        Store.Save(MissedFile, Missed);
        MissedChanged?.Invoke();
    }

    // --- Reminders ---

    /// <summary>Arms a timed reminder: fires as a note at <paramref name="due"/> (Unix seconds).</summary>
    public void AddReminder(long due, string text)
    {
        Reminders.Add(new Reminder { Due = due, Text = text });
        Store.Save(RemindersFile, Reminders);
        Log.Write("hatırlatma", $"kuruldu: {DateTimeOffset.FromUnixTimeSeconds(due).LocalDateTime:dd.MM HH:mm}");
    }

    void Tick()
    {
        var now = Time.Now;

        // reminders — it's time
        var due = Reminders.Where(r => r.Due <= now).ToList();
        if (due.Count > 0)
        {
            // Due reminders are removed and saved before they are delivered, so a later tick
            // cannot fire them again.
            Reminders.RemoveAll(r => r.Due <= now);
            Store.Save(RemindersFile, Reminders);
            foreach (var r in due) Deliver(new Note { Source = L.N("Hatırlatma", "Reminder"), Kind = "reminder", Title = r.Text, Body = "" });
        }

        // the user just came back: if something was kept off screen while they were away,
        // say so now — once, only if there's something there, and only while they can actually see it
        var idle = Native.IdleTime > TimeSpan.FromMinutes(3);
        // Fires only on the tick where idle turns into present, and only when something was kept
        // off screen. wasAway is reset below on every tick, whether or not this ran.
        if (wasAway && !idle && (awayMissed > 0 || awayUpdate != null) && (CanShowNow?.Invoke() ?? true))
        {
            var n = awayMissed;
            var msg = n == 1
                ? L.N("Sen yokken 1 bildirim geldi. Bildirimler sekmesinde duruyor.", "1 notification came in while you were away. It's waiting in Notifications.")
                : L.N($"Sen yokken {n} bildirim geldi. Bildirimler sekmesinde duruyorlar.", $"{n} notifications came in while you were away. They're waiting in Notifications.");
            if (awayUpdate is { } v)
            {
                msg = L.N("Sen yokken kendimi güncelledim, artık Welvavel " + v + " sürümündeyim ✨",
                          "While you were away I updated myself; I'm on Welvavel " + v + " now ✨");
                if (n > 0) msg += " " + (n == 1
                    ? L.N("Bir de 1 bildirim geldi, Bildirimler'de duruyor.", "Also, 1 notification came in; it's in Notifications.")
                    : L.N($"Bir de {n} bildirim geldi, Bildirimler'de duruyorlar.", $"Also, {n} notifications came in; they're in Notifications."));
            }
            // "awayupdate" and "away" are both Summary kinds, so this note never enters the list.
            var kind = awayUpdate != null ? "awayupdate" : "away";
            awayMissed = 0;   // already reported — don't report it twice
            awayUpdate = null;
            Show?.Invoke(new Note { Source = "Welvavel", Kind = kind, Title = L.N("Hoş geldin!", "Welcome back!"), Body = msg });
        }
        // notes already seen drop out of the count too, so it never exceeds what is still unread
        if (!idle) awayMissed = Math.Min(awayMissed, Unseen);
        wasAway = idle;
    }

    bool wasAway;
    int awayMissed;   // notifications that came in while away (MissWhenAway path) — shown in the comeback line
    string? awayUpdate;   // version installed while away — goes into the comeback line too

    public void Dispose() => clock.Dispose();
}
