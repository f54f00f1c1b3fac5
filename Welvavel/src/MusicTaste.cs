using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>Dinlenen müziği yerel bir dosyada not eder: son sanatçılar ve şarkı adları.
/// Konuşmaya yalnızca birkaç ad ipucu olarak girer.</summary>
internal static class MusicMemory
{
    private const string FileName = "muzik-gecmisi.json";
    private const int MaxArtists = 30, MaxTitles = 30;
    private static Data? data;
    private static Data D => data ??= Store.Load<Data>(FileName);
    private sealed class Data { public List<string> Artists { get; set; } = new(); public List<string> Titles { get; set; } = new(); }
    private static readonly object gate = new();
    private static string last = "";

    public static void Heard(MediaWatcher.State s)
    {
        // A paused state, or one without a title, records nothing.
        if (!s.Playing || s.Title.Length == 0) return;
        lock (gate)
        {
            string key = s.Artist + "\u0001" + s.Title;
            if (key == last) return;
            last = key;
            var d = D;
            // Titles are stored cleaned, and each credited artist is bumped separately.
            bool dirty = Bump(d.Titles, Clean(s.Title), MaxTitles);
            foreach (var a in Artists(s.Artist)) dirty |= Bump(d.Artists, a, MaxArtists);
            // The file is written only when a list actually changed.
            if (dirty) Store.Save(FileName, d);
        }
    }

    /// <summary>İpucu olarak sanatçı/şarkı adları: şu an çalan en başta, sonra son dinlenen
    /// sanatçılar (en çok 10) ve şarkılar (en çok 5), şu an çalanda geçenler hariç. Hiç yoksa boş.</summary>
    public static string Hint(MediaWatcher.State now)
    {
        lock (gate)
        {
            var parts = new List<string>();
            string cur = Clean(now.Title);
            if (cur.Length > 0)
                parts.Add((now.Artist.Length > 0 ? now.Artist + " - " + cur : cur) + ".");
            var names = D.Artists.Take(10).Concat(D.Titles.Take(5))
                .Where(n => !parts.Any(p => p.Contains(n, StringComparison.OrdinalIgnoreCase)));
            string rest = string.Join(", ", names);
            if (rest.Length > 0) parts.Add(rest + ".");
            return string.Join(" ", parts);
        }
    }

    /// <summary>Öğeyi listenin başına taşır; true: liste değişti (kaydetmeye değer).</summary>
    private static bool Bump(List<string> list, string item, int max)
    {
        // Items under 2 or over 40 characters are ignored and return false, so they never trigger
        // a save.
        if (item.Length < 2 || item.Length > 40) return false;
        int i = list.FindIndex(x => string.Equals(x, item, StringComparison.OrdinalIgnoreCase));
        if (i == 0) return false;
        if (i > 0) list.RemoveAt(i);
        list.Insert(0, item);
        // For example, 30 entries plus a new one drops the oldest.
        if (list.Count > max) list.RemoveRange(max, list.Count - max);
        return true;
    }

    /// <summary>"A feat. B" / "A, B" / "A & B" — ana sanatçı + katkıda bulunanlar.</summary>
    private static IEnumerable<string> Artists(string artist)
        => Regex.Split(artist, @"\s*(?:,|&|;|\s+feat\.?\s+|\s+ft\.?\s+)\s*", RegexOptions.IgnoreCase)
            .Select(a => a.Trim()).Where(a => a.Length > 0);

    /// <summary>"(Official Video)", "[Remastered]", "- Live" — şarkı adındaki kalabalık.</summary>
    private static string Clean(string title)
        => Regex.Replace(
            Regex.Replace(title, @"\s*[\(\[][^\)\]]*[\)\]]", ""), @"\s+-\s+.*$", "").Trim();
}

/// <summary>Web'deki müzik hesapları. Giriş WebView2'nin kalıcı profilinde tutulur; platformun
/// oturum çerezi varsa hesap bağlı sayılır. Bağlantıyı kesmek çerezleri siler, oturum resmen
/// kapatılmaz.</summary>
internal static class MusicWeb
{
    public sealed record Platform(string Key, string Title, string Home, string LoginUrl,
        string CookieUrl, string Cookie);

    public static readonly Platform[] Platforms =
    [
        new("spotify", "Spotify", "https://open.spotify.com/",
            "https://accounts.spotify.com/login?continue=https%3A%2F%2Fopen.spotify.com%2F",
            "https://open.spotify.com", "sp_dc"),
    ];

    public static Platform? Of(string key) => Platforms.FirstOrDefault(p => p.Key == key);

    public static async Task<bool> ConnectedAsync(DockForm dock, Platform p)
    {
        // A null jar counts as not connected.
        var jar = dock.Cookies; if (jar == null) return false;
        var cs = await jar.GetCookiesAsync(p.CookieUrl);
        // Only a non-empty value of the named cookie counts as signed in.
        return cs.Any(c => c.Name == p.Cookie && c.Value.Length > 0);
    }

    /// <summary>Bağlantıyı kes: platformun, alan kökünün ve accounts./www. alt alanlarının
    /// çerezleri silinir.</summary>
    public static async Task DisconnectAsync(DockForm dock, Platform p)
    {
        var jar = dock.Cookies; if (jar == null) return;
        string host = new Uri(p.CookieUrl).Host;
        // The root is the last two host labels, so open.example.com gives example.com.
        string root = string.Join('.', host.Split('.').TakeLast(2));
        foreach (var url in new[] { p.CookieUrl, "https://" + root, "https://accounts." + root,
                                    "https://www." + root })
            foreach (var c in await jar.GetCookiesAsync(url)) jar.DeleteCookie(c);
        Log.Write("müzik", p.Title + " bağlantısı kesildi");
    }

    /// <summary>Giriş penceresi; oturum çerezi belirince kendiliğinden kapanır.</summary>
    public static async Task<bool> LoginAsync(DockForm dock, Platform p)
    {
        if (await ConnectedAsync(dock, p)) return true;
        var env = dock.WebEnv ?? throw new InvalidOperationException("WebView2 hazır değil");
        // Continuations run asynchronously so the awaiting caller does not resume inside the
        // FormClosed handler.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var bounds = LoginWindow.Place(Screen.FromControl(dock).WorkingArea, new Size(520, 760), dock.DeviceDpi / 96f);

        var form = new Form { Text = p.Title + " — Welvavel", Icon = dock.Icon, StartPosition = FormStartPosition.Manual,
            MinimumSize = new Size(400, 520), ShowInTaskbar = true, Bounds = bounds };
        var view = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        bool ok = false;
        // This is the only place done completes, so every exit path must close the form. The
        // result is whatever ok holds at close time.
        form.FormClosed += (_, _) => { dock.Push("dialog", false); done.TrySetResult(ok); };
        dock.Push("dialog", true);
        form.Show(); form.Activate();
        try
        {
            await view.EnsureCoreWebView2Async(env);
            view.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                try
                {
                    // Her gezinmeden sonra oturum çerezi var mı diye bakılır
                    if (!ok && await ConnectedAsync(dock, p))
                    { ok = true; Log.Write("müzik", p.Title + "'a giriş yapıldı"); form.Close(); }
                }
                catch { }
            };
            view.CoreWebView2.Navigate(p.LoginUrl);
        }
        catch (Exception ex)
        { Log.Write("müzik", p.Title + " giriş penceresi: " + ex.Message); form.Close(); }
        // Closing the window by hand before the cookie appears yields false.
        return await done.Task;
    }
}
