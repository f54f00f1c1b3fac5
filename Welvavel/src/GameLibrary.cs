/*
 * Builds one in-memory game library from eight PC launchers by reading their registry keys,
 * manifests, caches and install folders, and serves it to the UI, the chat summary and
 * running-game lookups. Scan runs each launcher scanner in a fixed order, all appending to one
 * shared game list and one category list, then drops duplicate keys, puts the recent and all
 * categories in front and swaps everything in under the gate lock. Count scans only when no scan
 * has run yet, while List and ForAi also rescan when the last scan is more than 30 seconds old.
 * Launch, Reveal, StorePage and Image find a game by its key, which is a source prefix, a colon
 * and the launcher's own id. The Steam scan also fills steamApps, which SteamAppAt, GameAt,
 * SteamRunning and CurrentGameName use to turn an install folder or a running app id into a game
 * name.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>Birleşik oyun kitaplığı: Steam, Epic, GOG, EA (EA Desktop ve eski Origin), Ubisoft, Battle.net, Riot ve Xbox (Game Pass) tek listede.</summary>
internal static class GameLibrary
{
    /// <summary>
    /// Guards games, cats and scannedAt. Count and List call Scan while already holding it, and
    /// Scan takes it again; that works because a C# lock can be re-entered by the thread that holds
    /// it.
    /// </summary>
    static readonly object gate = new();
    /// <summary>
    /// Scan replaces this list as a whole and never changes it afterwards. Readers copy the
    /// reference under the lock and then walk the copy without holding the lock.
    /// </summary>
    static List<Game> games = new();
    static List<Category> cats = new();
    /// <summary>
    /// long.MinValue marks that no scan has run yet. After a scan it holds the Time.NowMs value
    /// from the end of that scan, which the 30-second freshness checks compare against.
    /// </summary>
    static long scannedAt = long.MinValue;
    /// <summary>
    /// Only the Steam scan fills this. Each key is an installed app's folder with its drive or
    /// device prefix removed and no trailing backslash. Each value is the app id, the name and the
    /// appinfo type, which is null when appinfo has no entry for that app.
    /// </summary>
    static Dictionary<string, (uint AppId, string Name, string? Type)> steamApps = new();
    /// <summary>
    /// One client serves every cover download. Its 15-second timeout limits how long Remote, and so
    /// Image, can block.
    /// </summary>
    static readonly System.Net.Http.HttpClient web = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Key is the source prefix plus the launcher id, such as "steam:123". Played is a Unix time in
    /// seconds, or 0. Image is a local file or an https URL. Kind sets the cover shape: "p" tall,
    /// "w" wide, "i" icon. Dir is null when the game is not installed or its folder is unknown.
    /// Only Steam sets Store. Only Riot sets Args.
    /// </summary>
    public sealed record Game(string Key, string Name, string Source, bool Installed, string? Dir, string Launch, string? Store,
        long Played, int Minutes, string? Image, string Kind, string? Args = null);

    /// <summary>
    /// Keys holds Game keys in display order. Kind is recent, all, installed, library, collection,
    /// favorite or folder. Name is empty except for Steam collections and Steam library folders.
    /// </summary>
    public sealed record Category(string Id, string Name, string Source, string Kind, List<string> Keys);

    public static int Count()
    {
        lock (gate)
        {
            // Only the first call pays for a full scan. Later calls count the cached list, however
            // old it is.
            if (scannedAt == long.MinValue) Scan();
            return games.Count;
        }
    }

    /// <summary>Kitaplık ve kategoriler.</summary>
    public static object List(bool fresh)
    {
        lock (gate)
        {
            // When fresh is true the library is always rescanned. Otherwise a result up to 30
            // seconds (30_000 ms) old is reused.
            if (fresh || scannedAt == long.MinValue || Time.NowMs - scannedAt > 30_000) Scan();
            // Maps game keys to the Unix seconds of launches made through Launch. It is kept apart
            // from the launchers' own Played times.
            var recent = SettingsStore.Current.GameRecent;
            var favs = Favorites();
            var fav = favs.ToHashSet();
            // This copy lets the favorite categories below be added without changing the cached
            // cats list. Records changed with "with" become new objects too.
            var outCats = cats.ToList();
            if (favs.Count > 0)
            {
                // The combined favorites category goes right after "recent" when that exists,
                // otherwise first. The order becomes recent (if any), favorites, all, then the
                // per-launcher categories.
                outCats.Insert(outCats.Count > 0 && outCats[0].Kind == "recent" ? 1 : 0, new Category("fav", "", "", "favorite", favs));
                // Every favorite key is present in games, because Favorites only returns keys
                // found there and games cannot change while the lock is held, so First cannot
                // throw here.
                foreach (var src in favs.Select(k => games.First(g => g.Key == k).Source).Distinct().ToList())
                {
                    var keys = favs.Where(k => games.First(g => g.Key == k).Source == src).ToList();
                    var srcFav = outCats.FindIndex(c => c.Source == src && c.Kind == "favorite");
                    if (srcFav >= 0)
                    {
                        // The source already has a favorite category, which can only be a Steam
                        // favorite collection. Union appends the Welvavel favorites it lacks and
                        // keeps the collection's own order first.
                        outCats[srcFav] = outCats[srcFav] with { Keys = outCats[srcFav].Keys.Union(keys).ToList() };
                    }
                    else
                    {
                        // Otherwise a per-source favorites category goes right after the first
                        // category of that source, usually its installed list. If every category
                        // of that source was dropped as empty, no such category is added.
                        var srcAll = outCats.FindIndex(c => c.Source == src);
                        if (srcAll >= 0) outCats.Insert(srcAll + 1, new Category(src + ":davefav", "", src, "favorite", keys));
                    }
                }
            }
            return new
            {
                games = games.Select(g =>
                {
                    // Last played is the later of the launcher's own time and the time recorded by
                    // Launch. Both are Unix seconds, and a key missing from recent counts as 0.
                    var last = g.Played > recent.GetValueOrDefault(g.Key) ? g.Played : recent.GetValueOrDefault(g.Key);
                    // The client gets a URL under ImageHost instead of the local path. The key is
                    // escaped to fit in that path, and Image later takes the same key.
                    var image = g.Image == null ? null : ImageHost + "img/" + Uri.EscapeDataString(g.Key);
                    // store and playable go out only as flags: store is true when a store link
                    // exists, playable when an install folder is known.
                    return new { key = g.Key, name = g.Name, source = g.Source, installed = g.Installed, store = g.Store != null, playable = g.Dir != null, last, minutes = g.Minutes, image, kind = g.Kind, fav = fav.Contains(g.Key) };
                }),
                cats = outCats.Select(c => new { id = c.Id, name = c.Name, source = c.Source, kind = c.Kind, keys = c.Keys }),
            };
        }
    }

    /// <summary>Sohbetin oyunlardan anlayabildiği özet.</summary>
    public static string ForAi()
    {
        lock (gate)
        {
            // Uses the same 30-second cache as List, but it never forces a refresh.
            if (scannedAt == long.MinValue || Time.NowMs - scannedAt > 30_000) Scan();
            if (games.Count == 0) return "Oyunlar (dock → Oyunlar): bu bilgisayarda oyun başlatıcısı ya da oyun bulunamadı.";
            var recent = SettingsStore.Current.GameRecent;
            var sb = new StringBuilder();
            // Groups are sorted by size, for example "steam 120 (30 yüklü), epic 15 (15 yüklü)",
            // where the name is the lowercase source id.
            sb.AppendLine($"Oyunlar (dock → Oyunlar): kütüphanede {games.Count} oyun, {games.Count(g => g.Installed)} tanesi yüklü. " +
                $"Başlatıcılara göre: {string.Join(", ", games.GroupBy(g => g.Source).OrderByDescending(x => x.Count()).Select(x => $"{x.Key} {x.Count()} ({x.Count(g => g.Installed)} yüklü)"))}.");
            // Uses the same "later of the two times" rule as List. Games with no time at all are
            // left out, and only the 8 latest are listed.
            var last = games.Select(g => (g, at: g.Played > recent.GetValueOrDefault(g.Key) ? g.Played : recent.GetValueOrDefault(g.Key)))
                .Where(x => x.at > 0).OrderByDescending(x => x.at).Take(8).ToList();
            // Day turns each Unix time into a local yyyy-MM-dd date.
            if (last.Count > 0) sb.AppendLine("Son oynananlar: " + string.Join("; ", last.Select(x => $"{x.g.Name} ({Day(x.at)})")));
            var favs = Favorites();
            // Lists at most 20 favorites, in the name order Favorites returns them.
            if (favs.Count > 0) sb.AppendLine("Favoriler (Welvavel'de): " + string.Join(", ", favs.Take(20).Select(k => games.First(g => g.Key == k).Name)));
            var most = games.Where(g => g.Minutes > 0).OrderByDescending(g => g.Minutes).Take(8).ToList();
            // Minutes are split into hours and minutes, so 135 minutes becomes "2 sa 15 dk".
            if (most.Count > 0) sb.AppendLine("En çok oynananlar (toplam süre): " + string.Join("; ", most.Select(g => $"{g.Name} {g.Minutes / 60} sa {g.Minutes % 60} dk")));
            // Lists only the first 60 installed names in culture-aware, case-insensitive order,
            // which caps the size of this line however large the library is.
            sb.AppendLine("Yüklü oyunlar: " + string.Join(", ", games.Where(g => g.Installed).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).Take(60).Select(g => g.Name)));
            // TrimEnd removes the final line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>Hiç oyun başlatıcısı var mı: kitaplığı başlatıcısız açmak anlamsız, kart o zaman hiç görünmüyor.</summary>
    public static bool Any()
    {
        // Checks launcher traces one after another and stops at the first hit, without running a
        // scan. Any exception, such as a registry key that cannot be opened, makes the answer
        // false.
        try
        {
            if (SteamPath() != null) return true;
            if (Directory.Exists(EpicManifests) && Directory.EnumerateFiles(EpicManifests, "*.item").Any()) return true;
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games"))
                if (k?.SubKeyCount > 0) return true;
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs"))
                if (k?.SubKeyCount > 0) return true;
            // Riot is detected by uninstall subkey names starting with "Riot Game ", the same
            // prefix ScanRiot reads. EA and Battle.net use the same checks as their scanners.
            return XboxRoots().Any() || UninstallEntries().Any(e => IsEa(e.Key) || IsBattleNet(e.Key) || e.Name.StartsWith("Riot Game ", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>Welvavel'deki favoriler: Steam'in koleksiyonu yoksa ya da başka bir başlatıcı kullanılıyorsa.</summary>
    static List<string> Favorites()
    {
        // GameFavs can hold keys of games that no longer exist. Only keys present in the current
        // scan are returned, sorted by game name.
        var keys = SettingsStore.Current.GameFavs.ToHashSet();
        return games.Where(g => keys.Contains(g.Key)).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => g.Key).ToList();
    }

    public static object SetFavorite(string key, bool on)
    {
        // The key is removed first, so turning a favorite on twice does not add it twice.
        SettingsStore.Update(s => { s.GameFavs.Remove(key); if (on) s.GameFavs.Add(key); });
        // Returns the same shape as List, and reuses the cache when it is fresh.
        return List(false);
    }

    /// <summary>Kurulu oyunu doğrudan, kurulu değilse kütüphaneciyle kur ya da mağaza sayfasını aç. Oyun adı döner.</summary>
    public static string? Launch(string key, bool install)
    {
        Game? g;
        // Only the lookup holds the lock. The process start and the settings write below run
        // outside it.
        lock (gate) g = games.FirstOrDefault(x => x.Key == key);
        // An unknown key returns null instead of a game name.
        if (g == null) return null;
        // If the game is not installed and an install was asked for, the store link is used, or
        // else the launcher's own link, which for Epic catalog games is the install URL. Otherwise
        // the Launch value is used.
        var exe = !g.Installed && install ? g.Store ?? g.Launch : g.Launch;
        if (!g.Installed && g.Source == "steam") exe = "steam://install/" + key[6..];
        // Only Riot entries have Args. The client file is started directly with the product
        // arguments, with its own folder as the working directory.
        if (g.Installed && g.Args != null)
            Process.Start(new ProcessStartInfo(g.Launch!, g.Args) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(g.Launch!) ?? "" });
        else Apps.Open(exe, "");
        // Only launches of installed games are recorded. Installs and store visits do not count as
        // play.
        if (g.Installed)
        {
            SettingsStore.Update(s =>
            {
                s.GameRecent[key] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Keeps the 40 newest launch times: when a 41st key is added, the entry with the
                // oldest time is removed.
                foreach (var old in s.GameRecent.OrderByDescending(x => x.Value).Skip(40).Select(x => x.Key).ToList())
                    s.GameRecent.Remove(old);
            });
        }
        Log.Write("oyunlar", (g.Installed ? "açıldı: " : "yükleme: ") + g.Name);
        return g.Name;
    }

    public static void Reveal(string key)
    {
        Game? g;
        lock (gate) g = games.FirstOrDefault(x => x.Key == key);
        // Opens only a folder that still exists. Unknown keys and missing folders are ignored
        // without any message.
        if (g?.Dir != null && Directory.Exists(g.Dir)) Apps.Reveal(g.Dir);
    }

    public static void StorePage(string key)
    {
        Game? g;
        lock (gate) g = games.FirstOrDefault(x => x.Key == key);
        // Only Steam games have Store set, so for other sources this does nothing.
        if (g?.Store != null) Apps.Open(g.Store, "");
    }

    static void Scan()
    {
        // Results are built in local lists, so readers keep seeing the old library until the whole
        // scan is finished.
        var found = new List<Game>();
        var cats = new List<Category>();
        var t0 = Time.NowMs;
        // Scanners run in this fixed order and append to the same two lists. The order decides
        // which copy is first when a key appears twice.
        foreach (var (src, run) in new (string, Action<List<Game>, List<Category>>)[]
        {
            ("Steam", ScanSteam), ("Epic", ScanEpic), ("EA", ScanEa), ("Battle.net", ScanBattleNet), ("Riot", ScanRiot), ("Ubisoft", ScanUbisoft), ("GOG", ScanGog), ("Xbox", ScanXbox)
        })
        {
            // A failing scanner only loses its own source: the error is logged, the entries it
            // added before the failure stay, and the remaining scanners still run.
            try { run(found, cats); }
            catch (Exception e) { Log.Write("oyunlar", src + " okunamadı: " + e.Message); }
        }
        // Yinelenen: yüklü sürüm tercih edilir.
        found = found.GroupBy(g => g.Key).Select(x => x.OrderByDescending(g => g.Installed).First()).ToList();
        var recent = SettingsStore.Current.GameRecent;
        // Keeps up to 12 games with any play time, newest first. The time is the larger of the
        // launcher's own time and Launch's record.
        var recentKeys = found.Where(g => g.Played > 0 || recent.GetValueOrDefault(g.Key) > 0)
            .OrderByDescending(g => Math.Max(g.Played, recent.GetValueOrDefault(g.Key))).Take(12).Select(g => g.Key).ToList();
        // The all category holds installed games only, sorted by name.
        var allKeys = found.Where(g => g.Installed).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).Select(g => g.Key).ToList();
        var head = new List<Category>();
        if (recentKeys.Count > 0) head.Add(new Category("recent", "", "", "recent", recentKeys));
        head.Add(new Category("all", "", "", "all", allKeys));
        lock (gate)
        {
            games = found;
            // Empty launcher categories are dropped here. The all category stays even when it is
            // empty, while recent exists only if something was played.
            GameLibrary.cats = head.Concat(cats.Where(c => c.Keys.Count > 0)).ToList();
            // The stamp is taken after the scan, so the 30-second window starts when the scan
            // ends.
            scannedAt = Time.NowMs;
        }
        Log.Write("oyunlar", $"{found.Count} oyun, {GameLibrary.cats.Count} kategori ({Time.NowMs - t0} ms)");
    }

    // ---- Steam --------------------------------------------------------------
    static string? SteamPath()
    {
        // The registry path may use forward slashes. It is normalized and accepted only if
        // steam.exe is actually in that folder.
        var p = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        if (string.IsNullOrEmpty(p)) return null;
        p = Path.GetFullPath(p.Replace('/', '\\'));
        return File.Exists(Path.Combine(p, "steam.exe")) ? p : null;
    }

    // Kütüphaneye alınmayan Steam uygulamaları.
    static readonly HashSet<uint> NotGameSteam = new() { 228980, 5473640 };

    /// <summary>Steam: kurulu uygulamalar, kullanıcının koleksiyonları, oynama istatistikleri ve sahip olunan oyunlar.</summary>
    static void ScanSteam(List<Game> list, List<Category> cl)
    {
        // Without a Steam install there are no Steam games or categories, and steamApps keeps
        // whatever it held before.
        var steam = SteamPath();
        if (steam == null) return;
        // The Steam folder itself is always the first library. libraryfolders.vdf adds the others,
        // compared case-insensitively after GetFullPath so that the main folder is not listed
        // twice.
        var libs = new List<string> { steam };
        var folders = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(folders) && Vdf.Obj(Vdf.Parse(File.ReadAllText(folders)), "libraryfolders") is { } lf)
            foreach (var lib in lf.Values.OfType<Dictionary<string, object?>>())
                if (lib.GetValueOrDefault("path") is string p && Directory.Exists(p) && !libs.Contains(Path.GetFullPath(p), StringComparer.OrdinalIgnoreCase))
                    libs.Add(Path.GetFullPath(p));

        // Keyed by app id, so if one id has manifests in two libraries, the one read last wins.
        var installed = new Dictionary<uint, (string Name, string Dir, string Library)>();
        foreach (var lib in libs)
        {
            var apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var acf in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                try
                {
                    var state = Vdf.Obj(Vdf.Parse(File.ReadAllText(acf)), "AppState");
                    // Skips manifests without AppState, with a missing or non-numeric appid, or
                    // with an excluded id. A parse error in one file only skips that file.
                    if (state == null || !uint.TryParse(Vdf.Str(state, "appid"), out var appId) || NotGameSteam.Contains(appId)) continue;
                    // The name falls back to the id text. Dir is
                    // <library>\steamapps\common\<installdir>.
                    installed[appId] = (Vdf.Str(state, "name") ?? appId.ToString(), Path.Combine(apps, "common", Vdf.Str(state, "installdir") ?? ""), lib);
                }
                catch { }
            }
        }

        // SteamUser returns the account folder name under userdata, or null. Without it there are
        // no collections, no hidden set and no play stats.
        var user = SteamUser(steam);
        var collections = new List<(string Id, string Name, string Kind, List<uint> Apps)>();
        var hidden = new HashSet<uint>();
        var stats = new Dictionary<uint, (long Played, int Minutes)>();
        if (user != null)
        {
            // The cloud-storage file is a JSON array of [name, body] pairs. Only
            // user-collections.* entries that are not deleted and have a non-empty value string
            // are used.
            var cloud = Path.Combine(steam, "userdata", user, "config", "cloudstorage", "cloud-storage-namespace-1.json");
            if (File.Exists(cloud))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(cloud));
                foreach (var entry in doc.RootElement.EnumerateArray())
                {
                    if (entry.GetArrayLength() < 2) continue;
                    var name = entry[0].GetString();
                    if (name == null || !name.StartsWith("user-collections.")) continue;
                    var body = entry[1];
                    if (body.TryGetProperty("is_deleted", out var del) && del.ValueKind == JsonValueKind.True) continue;
                    if (!body.TryGetProperty("value", out var value) || value.GetString() is not { Length: > 0 } json) continue;
                    try
                    {
                        // value is itself JSON text. Its added array gives the app ids, and items
                        // that are not numbers are ignored.
                        using var col = JsonDocument.Parse(json);
                        var root = col.RootElement;
                        var ids = root.TryGetProperty("added", out var added) && added.ValueKind == JsonValueKind.Array
                            ? added.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetUInt32()).ToList()
                            : new List<uint>();
                        // For example, "user-collections.favorite" gives colId "favorite".
                        var colId = name["user-collections.".Length..];
                        // The hidden collection is never shown as a category. Its ids make Make
                        // return null, so those apps drop out of every Steam list.
                        if (colId == "hidden") { hidden.UnionWith(ids); continue; }
                        var title = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        // Only the favorite collection keeps its own kind, and every other one
                        // becomes a plain collection. Collections with no ids are skipped.
                        if (ids.Count > 0) collections.Add((colId, title, colId == "favorite" ? "favorite" : "collection", ids));
                    }
                    catch { }
                }
            }

            var local = Path.Combine(steam, "userdata", user, "config", "localconfig.vdf");
            if (File.Exists(local))
            {
                // Follows UserLocalConfigStore > Software > Valve > Steam > apps. If any level is
                // missing, appsNode stays null and there are no stats.
                var appsNode = Vdf.Obj(Vdf.Parse(File.ReadAllText(local)), "UserLocalConfigStore") is { } store && Vdf.Obj(store, "Software") is { } sw
                    && Vdf.Obj(sw, "Valve") is { } valve && Vdf.Obj(valve, "Steam") is { } st ? Vdf.Obj(st, "apps") : null;
                if (appsNode != null)
                    foreach (var (appKey, node) in appsNode)
                        if (uint.TryParse(appKey, out var aid) && node is Dictionary<string, object?> app)
                            stats[aid] = (long.TryParse(Vdf.Str(app, "LastPlayed"), out var lp) ? lp : 0, int.TryParse(Vdf.Str(app, "Playtime"), out var pt) ? pt : 0);
            }
        }

        // Owned starts with every app that has a localconfig entry, then adds each librarycache
        // file named by a numeric id.
        var owned = new HashSet<uint>(stats.Keys);
        if (user != null)
        {
            var libcache = Path.Combine(steam, "userdata", user, "config", "librarycache");
            if (Directory.Exists(libcache))
                foreach (var f in Directory.EnumerateFiles(libcache, "*.json"))
                    if (uint.TryParse(Path.GetFileNameWithoutExtension(f), out var fid)) owned.Add(fid);
        }
        // Excluded ids are removed from owned too, since installed apps were already filtered when
        // their manifests were read.
        owned.ExceptWith(NotGameSteam);
        var wanted = collections.SelectMany(c => c.Apps).Concat(installed.Keys).Concat(owned).ToHashSet();
        // Only the wanted ids are requested from appinfo.vdf. Below, the result is read as id to
        // (name, type) through Item1 and Item2.
        var info = AppInfo.Read(Path.Combine(steam, "appcache", "appinfo.vdf"), wanted);

        // The map is filled completely before being assigned, so readers of steamApps never see a
        // half-built dictionary.
        var byDir = new Dictionary<string, (uint AppId, string Name, string? Type)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (appId, inst) in installed)
            byDir[NoVolume(inst.Dir).TrimEnd('\\')] = (appId, inst.Name, info.TryGetValue(appId, out var meta) ? meta.Item2 : null);
        steamApps = byDir;

        var cache = Path.Combine(steam, "appcache", "librarycache");
        var made = new Dictionary<uint, Game?>();
        var sortName = StringComparer.CurrentCultureIgnoreCase;

        // Make turns one id into a Game, or into null for hidden ids, the non-game types on the
        // next lines and apps without a name. Installed apps use the manifest name, and all others
        // use the appinfo name.
        Game? Make(uint id)
        {
            if (hidden.Contains(id)) return null;
            var isInstalled = installed.TryGetValue(id, out var inst);
            info.TryGetValue(id, out var meta);
            // An id with no appinfo entry has a null type, so it passes this filter.
            if (meta.Item2 is "dlc" or "tool" or "beta" or "config" or "music" or "video" or "hardware") return null;
            var name = isInstalled ? inst.Name : meta.Item1;
            if (string.IsNullOrWhiteSpace(name)) return null;
            stats.TryGetValue(id, out var played);
            // Whether the cover is wide decides Kind "w" or "p".
            var (cover, wide) = SteamCover(cache, id);
            return new Game("steam:" + id, name.Trim(), "steam", isInstalled, isInstalled ? inst.Dir : null, "steam://rungameid/" + id,
                "steam://store/" + id, played.Played, played.Minutes, cover, wide ? "w" : "p");
        }

        // Results are memoized, nulls included, so an app that appears in several categories is
        // built once and added to the list once.
        Game? Get(uint id) => made.TryGetValue(id, out var known) ? known : made[id] = Make(id);

        // Removes repeated ids and null results, then sorts by name.
        List<string> Keys(IEnumerable<uint> ids) =>
            ids.Distinct().Select(Get).Where(g => g != null).Select(g => g!).OrderBy(g => g.Name, sortName).Select(g => g.Key).ToList();

        // Only ids that are merely owned must be typed "game" in appinfo. Installed and collection
        // ids do not need that.
        bool IsGame(uint id) => info.TryGetValue(id, out var meta) && meta.Item2 == "game";

        var installedKeys = Keys(installed.Keys);
        cl.Add(new Category("steam:installed", "", "steam", "installed", installedKeys));
        var libraryKeys = Keys(installed.Keys.Concat(collections.SelectMany(c => c.Apps)).Concat(owned.Where(IsGame)));
        // The library category appears only when it adds games beyond the installed ones.
        if (libraryKeys.Count > installedKeys.Count)
            cl.Add(new Category("steam:library", "", "steam", "library", libraryKeys));
        // The favorite collection comes first, then the other collections by name, each with an id
        // prefixed "steam:c:".
        foreach (var col in collections.OrderBy(c => c.Kind == "favorite" ? 0 : 1).ThenBy(c => c.Name, sortName))
            cl.Add(new Category("steam:c:" + col.Id, col.Name, "steam", col.Kind, Keys(col.Apps)));

        var byLibrary = installed.GroupBy(x => x.Value.Library).ToList();
        // Per-folder categories appear only when installed games are spread over more than one
        // library. The libs order puts the main Steam folder first.
        if (byLibrary.Count > 1)
            foreach (var lib in libs)
                if (byLibrary.FirstOrDefault(x => x.Key == lib) is { } group)
                    cl.Add(new Category("steam:f:" + lib, lib, "steam", "folder", Keys(group.Select(x => x.Key))));
        // Adds every non-null Game built for any category above, each one once.
        list.AddRange(made.Values.OfType<Game>());
    }

    /// <summary>Sürücü harfini ya da \Device\... önekini atar: aynı klasör iki biçimde de karşılaştırılabilsin.</summary>
    static string NoVolume(string p)
    {
        // "\Device\" is 8 characters long, so the search starts after it and cuts at the next
        // backslash. "\Device\HarddiskVolume3\Games\A" becomes "\Games\A".
        if (p.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
        {
            var i = p.IndexOf('\\', 8);
            return i > 0 ? p[i..] : p;
        }
        // "C:\Games\A" becomes "\Games\A". Any other path is returned unchanged.
        return p.Length > 2 && p[1] == ':' ? p[2..] : p;
    }

    /// <summary>Hangi Steam uygulaması belli bir dizinde? Kütüphane köküne göre değil, klasörün adıyla.</summary>
    public static (string Name, string? Type)? SteamAppAt(string path)
    {
        // For example, "D:\Lib\steamapps\common\Foo\bin\foo.exe" becomes
        // "\Lib\steamapps\common\Foo\bin\foo.exe". The part up to the backslash after Foo is then
        // looked up in steamApps.
        var p = NoVolume(path);
        var i = p.IndexOf(@"\steamapps\common\", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;
        // A path that ends at the game folder, with no backslash after it, gives j < 0 and no
        // match.
        var j = p.IndexOf('\\', i + @"\steamapps\common\".Length);
        return j > 0 && steamApps.TryGetValue(p[..j], out var app) ? (app.Name, app.Type) : null;
    }

    /// <summary>Dizin kitaplıktaki bir oyunun kurulum klasörünün içinde mi, hangi oyun? Steam, Epic ve diğerleri; Steam klasörünün adıyla başta sorgulanır.</summary>
    public static (string Name, uint Id, string Source)? GameAt(string path)
    {
        var p = NoVolume(path);
        var i = p.IndexOf(@"\steamapps\common\", StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            var j = p.IndexOf('\\', i + @"\steamapps\common\".Length);
            // A matched Steam folder whose type is not a game returns null at once, without trying
            // the other sources.
            if (j > 0 && steamApps.TryGetValue(p[..j], out var app)) return NotAGame(app.Type!) ? null : (app.Name, app.AppId, "steam");
        }
        List<Game> all;
        lock (gate) all = games;
        foreach (var g in all)
            if (g.Installed && g.Dir is { Length: > 3 } dir && p.StartsWith(NoVolume(dir).TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase))
                return (g.Name, SteamId(g.Key), g.Source);
        return null;
    }

    /// <summary>O anda çalışan Steam oyunu, Steam'in kayıt defterindeki RunningAppID'den.</summary>
    public static (string Name, uint Id)? SteamRunning()
    {
        try
        {
            // The registry value is read as an int. 0 or a missing value means no app is running.
            if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "RunningAppID", 0) is int id && id > 0)
                foreach (var a in steamApps.Values)
                    if ((int)a.AppId == id) return NotAGame(a.Type!) ? null : (a.Name, a.AppId);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// "steam:123" gives 123. Other sources, or a non-numeric tail, give 0.
    /// </summary>
    static uint SteamId(string key) => key.StartsWith("steam:", StringComparison.Ordinal) && uint.TryParse(key[6..], out var id) ? id : 0;

    /// <summary>Uygulama Oyun bölümü araması için: ada göre süzülmüş; adla başlayanlar önce, sonra en çok oynananlar ve yüklüler.</summary>
    public static List<(string Name, uint Id, string Key, string Source)> Find(string q, int max)
    {
        // The first use triggers a scan through Count. An old cache is not refreshed here.
        if (scannedAt == long.MinValue) Count();
        List<Game> all;
        lock (gate) all = games;
        // A null query counts as empty, and an empty query matches every game.
        q = (q ?? "").Trim();
        // Names starting with q come first, then the most played, then installed games, then name
        // order. GroupBy keeps the first, best-ranked game of each name, so a title found in two
        // launchers appears once.
        return all.Where(g => q.Length == 0 || g.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(g => q.Length > 0 && g.Name.StartsWith(q, StringComparison.CurrentCultureIgnoreCase))
            .ThenByDescending(g => g.Minutes).ThenByDescending(g => g.Installed).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .GroupBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).Select(x => x.First()).Take(max)
            .Select(g => (g.Name, SteamId(g.Key), g.Key, g.Source)).ToList();
    }

    /// <summary>Bunlar oyun değil, Steam'deki uygulama ve araçlar.</summary>
    public static bool NotAGame(string type) =>
        type is "application" or "tool" or "config" or "music" or "video" or "hardware";

    /// <summary>O anda çalışan oyun, biliniyorsa adı ("Welvavel'de oynuyor"). Steam ve kütüphanedeki diğer oyunlar.</summary>
    public static string? CurrentGameName(uint pid)
    {
        // pid 0 skips the executable check and goes straight to Steam's RunningAppID.
        var image = pid != 0 ? GameDetect.ImagePath(pid) : "";
        if (image.Length > 0 && SteamAppAt(image) is { } hit)
            // Steam'in kendi uygulaması (SteamVR, Steamworks Common Redistributables) bir oyun değil; kartı "oynuyor" demesin.
            return NotAGame(hit.Type!) ? null : hit.Name;
        // Second try: the executable lies inside an installed game's folder, using the same prefix
        // rule as GameAt.
        if (image.Length > 0)
        {
            var p = NoVolume(image);
            List<Game> all;
            lock (gate) all = games;
            foreach (var g in all)
                if (g.Installed && g.Dir is { Length: > 3 } dir && p.StartsWith(NoVolume(dir).TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase))
                    return g.Name;
        }
        // Last try: Steam's RunningAppID, read the same way as in SteamRunning.
        try
        {
            if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "RunningAppID", 0) is int id && id > 0)
                foreach (var a in steamApps.Values)
                    if ((int)a.AppId == id) return NotAGame(a.Type!) ? null : a.Name;
        }
        catch { }
        return null;
    }

    static string? SteamUser(string steam)
    {
        var users = Path.Combine(steam, "userdata");
        if (!Directory.Exists(users)) return null;
        // First choice is ActiveUser from the registry, if its userdata folder exists.
        if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", 0) is int a && a > 0
            && Directory.Exists(Path.Combine(users, a.ToString())))
            return a.ToString();
        try
        {
            var loginusers = Path.Combine(steam, "config", "loginusers.vdf");
            if (File.Exists(loginusers) && Vdf.Obj(Vdf.Parse(File.ReadAllText(loginusers)), "users") is {} us)
                foreach (var (steamid, node) in us)
                    if (node is Dictionary<string, object?> u && Vdf.Str(u, "MostRecent") == "1" && ulong.TryParse(steamid, out var sid))
                    {
                        // The folder name is the low 32 bits of the 64-bit SteamID. For example,
                        // 0x0110000100001234 gives 4660 (0x1234).
                        var id = ((uint)(sid & 0xFFFFFFFF)).ToString();
                        if (Directory.Exists(Path.Combine(users, id))) return id;
                    }
        }
        catch { }
        // Last resort: the userdata folder whose config\localconfig.vdf was written most recently.
        // If no folder has one, the result is null.
        return new DirectoryInfo(users).EnumerateDirectories()
            .Select(d => (d.Name, vdf: new FileInfo(Path.Combine(d.FullName, "config", "localconfig.vdf")))).Where(x => x.vdf.Exists)
            .OrderByDescending(x => x.vdf.LastWriteTimeUtc).Select(x => x.Name).FirstOrDefault();
    }

    /// <summary>Dosyanın adı eski yerde de yeni yerde de olabilir: önce açıkça bilinen adlar, sonra altındaki tüm klasörlerde kendisi.</summary>
    static (string? path, bool wide) SteamCover(string cache, uint id)
    {
        try
        {
            // In the per-app folder, the two tall names are tried in this order, first directly
            // and then in any subfolder, before the wide header.
            var dir = Path.Combine(cache, id.ToString());
            if (Directory.Exists(dir))
            {
                foreach (var file in new[] { "library_600x900.jpg", "library_capsule.jpg" })
                {
                    var path = Path.Combine(dir, file);
                    if (File.Exists(path)) return (path, false);
                    var deep = Directory.EnumerateFiles(dir, file, SearchOption.AllDirectories).FirstOrDefault();
                    if (deep != null) return (deep, false);
                }
                // header.jpg is the wide image, so the flag is true and Kind becomes "w".
                var header = Path.Combine(dir, "header.jpg");
                if (File.Exists(header)) return (header, true);
            }
            // Older layout: flat "<id>_library_600x900.jpg" and "<id>_header.jpg" files in the
            // cache root.
            var old = Path.Combine(cache, $"{id}_library_600x900.jpg");
            if (File.Exists(old)) return (old, false);
            var oldWide = Path.Combine(cache, $"{id}_header.jpg");
            if (File.Exists(oldWide)) return (oldWide, true);
        }
        catch { }
        // When no cover is found or an error occurs, Image is null and the game has no cover.
        return (null, false);
    }

    // ---- Epic -----
    static string EpicManifests => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Epic", "EpicGamesLauncher", "Data", "Manifests");

    /// <summary>
    /// Each installed Epic game has one *.item JSON manifest in EpicManifests, the same folder Any
    /// checks.
    /// </summary>
    static void ScanEpic(List<Game> list, List<Category> cats)
    {
        if (!Directory.Exists(EpicManifests)) return;
        var installed = new List<string>();
        foreach (var f in Directory.EnumerateFiles(EpicManifests, "*.item"))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(f));
                var root = doc.RootElement;
                // Only entries whose AppCategories array contains "games" are used.
                if (!(root.TryGetProperty("AppCategories", out var cat) && cat.ValueKind == JsonValueKind.Array &&
                      cat.EnumerateArray().Select(x => x.GetString()).ToList() is { } cats2 && cats2.Contains("games"))) continue;
                if (Sj("LaunchExecutable", root) == "") continue; // bir kitaplık klasörüdür, oyunun kendisi değil
                var main = Sj("MainGameAppName", root);
                if (main is { Length: > 0 } && main != Sj("AppName", root)) continue; // kurulum paketi/DLC
                if (root.TryGetProperty("bIsIncompleteInstall", out var inc) && inc.ValueKind == JsonValueKind.True) continue;
                var dir = Sj("InstallLocation", root);
                // A missing InstallLocation comes back as an empty string, which is not an
                // existing folder, so the entry is skipped.
                if (!Directory.Exists(dir)) continue;
                var exe = Path.Combine(dir, Sj("LaunchExecutable", root));
                var key = "epic:" + Sj("AppName", root);
                // Installed Epic games use their executable as an icon (Kind "i"). The launch URL
                // joins namespace, catalog item id and app name with %3A, an encoded colon.
                list.Add(new Game(key, Sj("DisplayName", root), "epic", true, dir,
                    $"com.epicgames.launcher://apps/{Sj("CatalogNamespace", root)}%3A{Sj("CatalogItemId", root)}%3A{Sj("AppName", root)}?action=launch&silent=true",
                    null, 0, 0, File.Exists(exe) ? exe : null, "i"));
                installed.Add(key);
            }
            catch { }
        }
        // SortKeys picks these keys out of the shared list, sorted by name.
        cats.Add(new Category("epic:installed", "", "epic", "installed", SortKeys(list, installed)));
        // Kurulu olmayan oyunlar: başlatıcının yerel katalog önbelleğinden; Windows sürümü olmayanlar, eklentiler ve test sunucuları alınmaz.
        var keys = new List<string>(installed);
        // catcache.bin sits in Data\Catalog, next to Manifests. It holds Base64 text that decodes
        // to a JSON array of catalog items.
        var cache = Path.Combine(Path.GetDirectoryName(EpicManifests)!, "Catalog", "catcache.bin");
        if (File.Exists(cache))
        {
            try
            {
                using var doc = JsonDocument.Parse(Convert.FromBase64String(File.ReadAllText(cache).Trim()));
                foreach (var it in doc.RootElement.EnumerateArray())
                {
                    var c = JsonArray(it, "categories").Select(x => JsonString(x, "path")).ToHashSet();
                    // An item must be in both games and applications, and not in hidden or
                    // testing.
                    if (!c.Contains("games") || !c.Contains("applications") || c.Contains("hidden") || c.Contains("testing")) continue;
                    if (it.TryGetProperty("mainGameItem", out var m) && JsonString(m, "id").Length > 0) continue; // gerçek içerik eklentileri
                    // Takes the first release with a Windows platform. If there is none,
                    // FirstOrDefault gives a default element, JsonString returns "", and the item
                    // is skipped below.
                    var app = JsonString(JsonArray(it, "releaseInfo").FirstOrDefault(r => JsonArray(r, "platform").Any(p => p.GetString() is "Windows" or "Win32")), "appId");
                    var title = JsonString(it, "title").Trim();
                    // Titles containing test-server words are skipped.
                    if (app.Length == 0 || title.Length == 0 || Regex.IsMatch(title, @"\b(Public Test(ing)?|Test Server|PTS|Playtest)\b", RegexOptions.IgnoreCase)) continue;
                    var key = "epic:" + app;
                    // Installed games and items added earlier win over later catalog entries with
                    // the same app id.
                    if (keys.Contains(key)) continue;
                    var pics = JsonArray(it, "keyImages").Select(i => (t: JsonString(i, "type"), u: JsonString(i, "url"))).Where(i => i.u.StartsWith("https://")).ToList();
                    var tall = pics.FirstOrDefault(i => i.t == "DieselGameBoxTall").u;
                    var wide = pics.FirstOrDefault(i => i.t == "DieselGameBox").u;
                    list.Add(new Game(key, title, "epic", false, null,
                        $"com.epicgames.launcher://apps/{JsonString(it, "namespace")}%3A{JsonString(it, "id")}%3A{app}?action=install", null,
                        0, 0, tall ?? wide, tall != null ? "p" : "w"));
                    keys.Add(key);
                }
            }
            catch (Exception e) { Log.Write("oyunlar", "Epic kataloğu okunamadı: " + e.Message); }
        }
        // The library category appears only when the catalog added games beyond the installed
        // ones.
        if (keys.Count > installed.Count)
            cats.Add(new Category("epic:library", "", "epic", "library", SortKeys(list, keys)));
    }

    // ---- Windows'un kendi kaydı: EA, Battle.net ve Riot kurulumları kaldırma listelerinden bulunuyor. ----
    static IEnumerable<(string Name, Microsoft.Win32.RegistryKey Key)> UninstallEntries()
    {
        // Searches three uninstall roots: machine-wide 64-bit, machine-wide 32-bit, then the
        // current user.
        foreach (var (root, path) in new (Microsoft.Win32.RegistryKey, string)[]
        {
            (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Microsoft.Win32.Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall")
        })
        {
            using var k = root.OpenSubKey(path);
            if (k == null) continue;
            foreach (var name in k.GetSubKeyNames())
            {
                Microsoft.Win32.RegistryKey? sub = null;
                // Subkeys that cannot be opened, for example because access is denied, are
                // skipped.
                try { sub = k.OpenSubKey(name); } catch { }
                if (sub == null) continue;
                // Each key is disposed as soon as the caller moves to the next entry or stops
                // iterating. Callers must read what they need inside the loop body and must not
                // keep the key.
                try { yield return (name, sub); }
                finally { sub.Dispose(); }
            }
        }
    }

    /// <summary>
    /// Values that are not strings, such as DWORD values, give null.
    /// </summary>
    static string? Val(Microsoft.Win32.RegistryKey k, string name) => k.GetValue(name) as string;
    static string? Folder(Microsoft.Win32.RegistryKey k)
    {
        // For example, "\"C:\Games\A\\\"" becomes C:\Games\A. The result is used only if the
        // folder exists.
        var dir = Val(k, "InstallLocation")?.Trim().Trim('"').TrimEnd('\\', '/');
        return dir is { Length: > 0 } && Directory.Exists(dir) ? dir : null;
    }

    /// <summary>Kayıttaki DisplayIcon'un gösterdiği dosya, varsa.</summary>
    static string? IconPath(Microsoft.Win32.RegistryKey k)
    {
        // Strips the icon index, so "C:\A\a.exe,0" gives C:\A\a.exe. The result is used only if
        // the file exists.
        var icon = Val(k, "DisplayIcon")?.Split(',')[0].Trim().Trim('"');
        return icon is { Length: > 0 } && File.Exists(icon) ? icon : null;
    }

    /// <summary>Kayıttaki komut satırının ilk .exe'si, varsa.</summary>
    static string? FirstExe(string? cmd)
    {
        if (string.IsNullOrWhiteSpace(cmd)) return null;
        cmd = cmd.Trim();
        // A quoted command gives the text inside the first quotes. An unquoted one is cut after
        // the first ".exe", or kept whole if it has none. So C:\X\run.exe --flag gives
        // C:\X\run.exe.
        var path = cmd.StartsWith('"') ? cmd[1..].Split('"')[0] : cmd[..(cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is var i && i >= 0 ? i + 4 : cmd.Length)];
        return File.Exists(path) ? path : null;
    }

    /// <summary>EA Desktop ile Origin eski kaldırıcısı (__Installer) aynı düzeni kullanıyor.</summary>
    static bool IsEa(Microsoft.Win32.RegistryKey k) =>
        Val(k, "Publisher")?.Contains("Electronic Arts", StringComparison.OrdinalIgnoreCase) == true
        && Folder(k) is { } dir && Directory.Exists(Path.Combine(dir, "__Installer")) && !dir.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase) && !dir.Contains(@"\Epic Games\", StringComparison.OrdinalIgnoreCase);

    static void ScanEa(List<Game> list, List<Category> cl)
    {
        var keys = new List<string>();
        foreach (var (sub, k) in UninstallEntries())
        {
            // IsEa only passes when Folder(k) is not null, and the dir! below depends on that.
            if (!IsEa(k)) continue;
            var name = Val(k, "DisplayName");
            if (name is not { Length: > 0 }) continue;
            var dir = Folder(k);
            var key = "ea:" + sub;
            // The same subkey name can appear under more than one uninstall root, and the first
            // one found is kept.
            if (keys.Contains(key)) continue;
            // Kurulum klasöründeki .exe'ler arasından gerçek oyun seçilemiyordu; kaydın kendi simgesi de EA'nın oyunu çalıştıran başlatıcısını gösteriyor.
            var exe = EaExe(dir!) ?? IconPath(k);
            // Entries with neither a game executable nor an existing icon file are skipped.
            if (exe == null) continue;
            // The chosen file serves both as the launch target and as the icon.
            list.Add(new Game(key, name.Trim(), "ea", true, dir, exe, null, 0, 0, exe, "i"));
            keys.Add(key);
        }
        cl.Add(new Category("ea:installed", "", "ea", "installed", SortKeys(list, keys)));
    }

    /// <summary>EA Desktop'ın kurduğu oyunlarda gerçek başlatıcı installerdata.xml'de.</summary>
    static string? EaExe(string dir)
    {
        try
        {
            // Every filePath element is tried in document order, and the first existing .exe wins.
            foreach (var e in System.Xml.Linq.XDocument.Load(Path.Combine(dir, "__Installer", "installerdata.xml")).Descendants().Where(e => e.Name.LocalName == "filePath"))
            {
                var v = e.Value.Trim();
                // Everything up to the last ']' is dropped before the rest is joined to the
                // install folder, so "[x]\Game\a.exe" gives <dir>\Game\a.exe.
                var i = v.LastIndexOf(']');
                if (i >= 0) v = v[(i + 1)..];
                var path = Path.Combine(dir, v.TrimStart('\\', '/'));
                if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path)) return path;
            }
        }
        catch { }
        // A missing or unreadable installerdata.xml gives null, and the caller then falls back to
        // the registry icon.
        return null;
    }

    /// <summary>
    /// Battle.net entries are recognized only by their uninstall command.
    /// </summary>
    static bool IsBattleNet(Microsoft.Win32.RegistryKey k) => Val(k, "UninstallString")?.Contains("Blizzard Uninstaller", StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>Battle.net'in uygulama kodları: kaldırma kaydındaki --uid= değerinden battlenet:// adresindeki koda.</summary>
    static readonly Dictionary<string, string> BattleNetCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["diablo3"] = "D3", ["fenris"] = "Fen", ["osi"] = "OSI", ["anbs"] = "ANBS", ["hs_beta"] = "WTCG",
        ["heroes"] = "Hero", ["prometheus"] = "Pro", ["s1"] = "S1", ["s2"] = "S2", ["w3"] = "W3", ["wow"] = "WoW",
        ["wow_classic"] = "WoWC", ["viper"] = "VIPR", ["odin"] = "ODIN", ["lazarus"] = "LAZR", ["zeus"] = "ZEUS",
        ["fore"] = "FORE", ["auks"] = "AUKS", ["wlby"] = "WLBY", ["rtro"] = "RTRO"
    };

    static void ScanBattleNet(List<Game> list, List<Category> cl)
    {
        var keys = new List<string>();
        foreach (var (_, k) in UninstallEntries())
        {
            if (!IsBattleNet(k)) continue;
            // An UninstallString containing "--uid=abc" gives the code "abc". Without a match the
            // code is "", and the entry is skipped.
            var code = System.Text.RegularExpressions.Regex.Match(Val(k, "UninstallString") ?? "", @"--uid=([\w-]+)").Groups[1].Value;
            if (code is "" or "battle" or "bna") continue; // Battle.net başlatıcısı kendisi, oyun değil
            var dir = Folder(k);
            // Entries without an existing install folder are skipped.
            if (dir == null) continue;
            var key = "battlenet:" + code;
            if (keys.Contains(key)) continue;
            // Oyunun kendi başlatıcısı varsa o; yoksa battlenet:// adresi ya da kayıttaki simge.
            var exe = Directory.EnumerateFiles(dir, "* Launcher.exe").FirstOrDefault();
            // When there is no registry icon, the launcher file found above is used as the icon.
            var icon = IconPath(k) ?? exe;
            var launch = exe ?? (BattleNetCodes.TryGetValue(code, out var bc) ? "battlenet://" + bc : icon);
            if (launch == null) continue;
            list.Add(new Game(key, (Val(k, "DisplayName") ?? code).Trim(), "battlenet", true, dir, launch, null, 0, 0, icon, "i"));
            keys.Add(key);
        }
        cl.Add(new Category("battlenet:installed", "", "battlenet", "installed", SortKeys(list, keys)));
    }

    static void ScanRiot(List<Game> list, List<Category> cl)
    {
        var keys = new List<string>();
        // The default client from RiotClientInstalls.json, used when an entry's uninstall command
        // names no existing .exe.
        string? rcFallback = null;
        try // Oyun klasöründe (<ürün>_live) başlatıcı yok, ama tüm kurulumlar için varsayılan başlatıcı var.
        {
            var installsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Riot Games", "RiotClientInstalls.json");
            // The rc_default path is normalized to backslashes and kept only if the file exists.
            if (File.Exists(installsPath))
                using (var doc = JsonDocument.Parse(File.ReadAllText(installsPath)))
                    if (doc.RootElement.TryGetProperty("rc_default", out var rc) && rc.GetString() is { } p && File.Exists(p.Replace('/', '\\')))
                        rcFallback = p.Replace('/', '\\');
        }
        catch { }
        foreach (var (sub, k) in UninstallEntries())
        {
            // Subkey names have the form "Riot Game <product>.<patchline>".
            if (!sub.StartsWith("Riot Game ", StringComparison.OrdinalIgnoreCase)) continue;
            var rest = sub["Riot Game ".Length..].Trim();
            var dot = rest.LastIndexOf('.');
            // The last dot splits product from patchline. Names without a dot, or whose only dot
            // is the first character, are skipped, as are riot_client entries.
            if (dot <= 0 || rest.StartsWith("riot_client", StringComparison.OrdinalIgnoreCase)) continue; // destekleyici araçlardan
            // For example, "Riot Game abc.live" gives product "abc", patchline "live" and the key
            // "riot:abc.live".
            var (product, line) = (rest[..dot], rest[(dot + 1)..]);
            // The launch file comes from the UninstallString, or else the default client.
            var launch = FirstExe(Val(k, "UninstallString")) ?? rcFallback;
            var key = "riot:" + rest;
            if (launch == null || keys.Contains(key)) continue;
            // These arguments reach Launch through Args. Dir can be null when InstallLocation is
            // missing, and List then reports the game as not playable.
            list.Add(new Game(key, (Val(k, "DisplayName") ?? product).Trim(), "riot", true, Folder(k), launch, null, 0, 0, IconPath(k), "i",
                $"--launch-product={product} --launch-patchline={line}"));
            keys.Add(key);
        }
        cl.Add(new Category("riot:installed", "", "riot", "installed", SortKeys(list, keys)));
    }

    // ---- Ubisoft Connect & GOG (kurulum kaydıyla: bu iki mağaza için başka bir kaynak yok) ----

    static void ScanUbisoft(List<Game> list, List<Category> cl)
    {
        // Each subkey under Installs is a game id with an InstallDir value.
        using var ins = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs");
        if (ins == null) return;
        var keys = new List<string>();
        foreach (var id in ins.GetSubKeyNames())
        {
            using var k = ins.OpenSubKey(id);
            // Normalizes slashes and drops the trailing backslash. Entries whose folder does not
            // exist are skipped.
            var dir = (k?.GetValue("InstallDir") as string)?.Replace('/', '\\').TrimEnd('\\');
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            // Name and icon come from the matching "Uplay Install <id>" uninstall key. Without
            // that key, the folder name is used and there is no icon.
            var (name, icon) = Uninstall("Uplay Install " + id);
            var key = "ubisoft:" + id;
            list.Add(new Game(key, name ?? Path.GetFileName(dir), "ubisoft", true, dir, "uplay://launch/" + id + "/0", null, 0, 0, icon, "i"));
            keys.Add(key);
        }
        cl.Add(new Category("ubisoft:installed", "", "ubisoft", "installed", SortKeys(list, keys)));
    }

    /// <summary>Kaldırma kaydından oyunun adı ve simgesi.</summary>
    static (string? Name, string? Icon) Uninstall(string sub)
    {
        // Looks only at machine-wide keys, 64-bit view first. The first key that exists is used,
        // even if it has no DisplayName.
        foreach (var wow in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" })
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(wow + sub);
            if (k == null) continue;
            // Drops the icon index and the quotes. The icon is kept only if the file exists.
            var icon = (k.GetValue("DisplayIcon") as string)?.Split(',')[0].Trim('"');
            return (k.GetValue("DisplayName") as string, icon is { Length: > 0 } && File.Exists(icon) ? icon : null);
        }
        return (null, null);
    }

    static void ScanGog(List<Game> list, List<Category> cl)
    {
        // Each GOG game is a subkey with exe, path and gameName values.
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\GOG.com\Games");
        if (root == null) return;
        var keys = new List<string>();
        foreach (var id in root.GetSubKeyNames())
        {
            using var k = root.OpenSubKey(id);
            var exe = k?.GetValue("exe") as string;
            var path = k?.GetValue("path") as string;
            // Entries without an existing exe are skipped. path is used as Dir as it is.
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) continue;
            var key = "gog:" + id;
            // The exe is both the launch target and the icon. The name falls back to the exe's
            // file name.
            list.Add(new Game(key, k!.GetValue("gameName") as string ?? Path.GetFileNameWithoutExtension(exe), "gog", true, path, exe, null, 0, 0, exe, "i"));
            keys.Add(key);
        }
        cl.Add(new Category("gog:installed", "", "gog", "installed", SortKeys(list, keys)));
    }

    // ---- Xbox (Game Pass: sürücülerdeki XboxGames klasörleri, her oyunun MicrosoftGame.config dosyasıyla) ----

    static IEnumerable<string> XboxRoots() =>
        DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => Path.Combine(d.RootDirectory.FullName, "XboxGames"))
            .Where(Directory.Exists);

    static void ScanXbox(List<Game> list, List<Category> cl)
    {
        var keys = new List<string>();
        // The PackageManager is created only when the first config with a complete identity is
        // found.
        Windows.Management.Deployment.PackageManager? pm = null;
        foreach (var root in XboxRoots())
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                // Each game folder must contain Content\MicrosoftGame.config.
                var cfg = Path.Combine(dir, "Content", "MicrosoftGame.config");
                if (!File.Exists(cfg)) continue;
                try
                {
                    var doc = System.Xml.Linq.XDocument.Load(cfg).Root!;
                    var identity = doc.Element("Identity");
                    var visuals = doc.Element("ShellVisuals");
                    var exe = doc.Element("ExecutableList")?.Elements("Executable").FirstOrDefault();
                    var id = identity?.Attribute("Name")?.Value;
                    var publisher = identity?.Attribute("Publisher")?.Value;
                    // The package lookup needs both the Name and the Publisher from Identity.
                    if (id == null || publisher == null) continue;
                    pm ??= new Windows.Management.Deployment.PackageManager();
                    // Only packages registered for the user count, so folders without a registered
                    // package are skipped.
                    var pkg = pm.FindPackagesForUser("", id, publisher).FirstOrDefault();
                    if (pkg == null) continue; // kayıtlı bir paket yoksa atlanır
                    var name = visuals?.Attribute("DefaultDisplayName")?.Value;
                    // The name comes from the config's DefaultDisplayName, then the package
                    // DisplayName, then the folder name. ms-resource: references are not resolved
                    // and are passed over.
                    if (string.IsNullOrEmpty(name) || name.StartsWith("ms-resource:")) name = pkg.DisplayName is { Length: > 0 } n && !n.StartsWith("ms-resource:") ? n : Path.GetFileName(dir);
                    var logoRel = visuals?.Attribute("Square150x150Logo")?.Value;
                    // The logo path is relative to Content. It is used only if the file exists.
                    var logo = logoRel is { Length: > 0 } ? Path.Combine(dir, "Content", logoRel) : null;
                    // The key uses the package family name.
                    var key = "xbox:" + pkg.Id.FamilyName;
                    // Builds shell:AppsFolder\<family>!<app id>, using "Game" when the config
                    // lists no Executable Id.
                    list.Add(new Game(key, name, "xbox", true, dir, "shell:AppsFolder\\" + pkg.Id.FamilyName + "!" +
                        (exe?.Attribute("Id")?.Value ?? "Game"), null, 0, 0, logo is not null && File.Exists(logo) ? logo : null, "i"));
                    keys.Add(key);
                }
                catch (Exception e) { Log.Write("oyunlar", "Xbox " + Path.GetFileName(dir) + ": " + e.Message); }
            }
        cl.Add(new Category("xbox:installed", "", "xbox", "installed", SortKeys(list, keys)));
    }

    /// <summary>
    /// Filters the whole shared list, which also holds other launchers' games, down to the given
    /// keys and sorts them by name.
    /// </summary>
    static List<string> SortKeys(List<Game> list, List<string> keys) =>
        list.Where(g => keys.Contains(g.Key)).OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).Select(g => g.Key).ToList();

    /// <summary>Kapak: yerel dosya (Steam önbelleği, Epic manifestosu) ya da uzak URL; ikisi de küçültülüp önbelleğe alınır.</summary>
    public static (byte[] Bytes, string Type)? Image(string key)
    {
        Game? g;
        lock (gate) g = games.FirstOrDefault(x => x.Key == key);
        var src = g?.Image;
        // Unknown keys and games without a cover give null.
        if (src == null) return null;
        try
        {
            // A URL is downloaded once into the cover folder and then handled like a local file.
            if (src.StartsWith("https://", StringComparison.Ordinal)) src = Remote(src);
            if (!File.Exists(src)) return null;
            var ext = Path.GetExtension(src).ToLowerInvariant();
            // Icon files go through Apps.IconOf at 256 pixels. The text after the first comma of
            // its result is decoded as Base64 PNG data.
            if (ext is ".exe" or ".ico") // simge dosyası: PNG olarak alınır
            {
                var icon = Apps.IconOf(src, 256);
                return icon is null ? null : (Convert.FromBase64String(icon[(icon.IndexOf(',') + 1)..]), "image/png");
            }
            // Other icon-kind images, such as Xbox logos, are returned unchanged: PNG by file
            // extension, otherwise JPEG.
            if (g!.Kind == "i") return (File.ReadAllBytes(src), src.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");

            // Önbellek anahtarı yol ve değişme zamanı: dosya değişince yeniden küçültülür.
            var dir = Path.Combine(Paths.Local, "covers");
            var stamp = File.GetLastWriteTimeUtc(src).Ticks;
            // The cache name is the first 20 hex characters of SHA-1 over "<path>|<ticks>". When
            // the source file changes it gets a new name, and old cache files are left in place.
            var cacheFile = Path.Combine(dir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(src + "|" + stamp))).Substring(0, 20) + ".jpg");
            if (File.Exists(cacheFile)) return (File.ReadAllBytes(cacheFile), "image/jpeg");

            using var img = System.Drawing.Image.FromFile(src);
            var wide = g.Kind == "w";
            // Width is capped at 460 for wide covers and 300 for tall ones, and smaller images
            // keep their size. A tall 600×900 image becomes 300×450, and a wide 460×215 image
            // stays as it is.
            var width = Math.Min(img.Width, wide ? 460 : 300); // yatay kapak daha geniş gösteriliyor
            // Height keeps the aspect ratio and is never below 1 pixel.
            var height = Math.Max(1, (int)Math.Round(img.Height * (width / (double)img.Width)));
            // Uses 24-bit RGB without alpha, since JPEG has no alpha channel.
            using var bmp = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var gr = System.Drawing.Graphics.FromImage(bmp))
            {
                gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gr.DrawImage(img, 0, 0, width, height);
            }
            using var ms = new MemoryStream();
            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
            using var enc = new System.Drawing.Imaging.EncoderParameters(1);
            // Encodes the JPEG at quality 86.
            enc.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 86L);
            bmp.Save(ms, codec, enc);
            // The cover folder is created only when a file is about to be written.
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(cacheFile, ms.ToArray());
            return (ms.ToArray(), "image/jpeg");
        }
        catch (Exception e)
        {
            // g is not null here, because a null g returns before the try block.
            Log.Write("oyunlar", "kapak (" + g!.Name + "): " + e.Message);
            return null;
        }
    }

    static string Remote(string url)
    {
        var dir = Path.Combine(Paths.Local, "covers");
        // The file name comes from SHA-1 of the URL. The ".img" extension sends these files
        // through the resize path in Image.
        var file = Path.Combine(dir, "web-" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 20) + ".img");
        if (File.Exists(file)) return file;
        // Waits synchronously for the download, limited by the 15-second timeout. On failure
        // nothing is written, and the exception reaches Image, which logs it and returns null.
        var bytes = web.GetByteArrayAsync(url).GetAwaiter().GetResult();
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    /// <summary>
    /// Turns Unix seconds into a local calendar date in yyyy-MM-dd form.
    /// </summary>
    internal static string Day(long at) => DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime.ToString("yyyy-MM-dd");

    /// <summary>
    /// Returns "" when the property is missing or not a string. Unlike JsonString, it does not
    /// first check that x is an object.
    /// </summary>
    static string Sj(string n, JsonElement x) => x.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Checks that x is an object first, so a default or non-object element returns "" instead of
    /// throwing.
    /// </summary>
    internal static string JsonString(JsonElement x, string n) => x.ValueKind == JsonValueKind.Object && x.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// A missing or non-array property gives an empty sequence, so callers can chain Select and Any
    /// without null checks.
    /// </summary>
    internal static IEnumerable<JsonElement> JsonArray(JsonElement x, string n) => x.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : System.Linq.Enumerable.Empty<JsonElement>();

    /// <summary>
    /// The prefix of the cover URLs that List hands out, followed by "img/" and the escaped game
    /// key.
    /// </summary>
    public const string ImageHost = "https://games.welvavel.example/";
}
