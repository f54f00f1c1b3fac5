using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Welvavel;

static class Apps
{
    public const int MaxDock = 10;

    public static List<PinnedApp> Add(IEnumerable<string> paths, int? at = null)
        => Insert(Prepare(paths), at);

    /// <summary>
    /// Resolve dropped paths into app entries (shortcut, exe, folder, shell link).
    /// Pure — no settings change.
    /// ".exe" dropped from Explorer arrives as a "file:///" URI, not a path.
    /// </summary>
    public static List<PinnedApp> Prepare(IEnumerable<string> paths)
    {
        var added = new List<PinnedApp>();
        foreach (var raw in paths)
        {
            var p = raw.Trim().Trim('"');
            if (p.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
            {
                // A malformed file URI is skipped, not passed on as a path.
                try { p = new Uri(p).LocalPath; }
                catch { continue; }
            }
            var shell = IsShell(p);
            // shell: links are not files on disk, so they skip the existence check; every other
            // path must exist as a file or a folder.
            if (p.Length == 0 || (!shell && !File.Exists(p) && !Directory.Exists(p)))
                continue;
            // A path dropped twice in one batch is kept only once. The comparison ignores case, as
            // Windows paths do.
            if (added.Any(a => string.Equals(a.Path, p, StringComparison.OrdinalIgnoreCase)))
                continue;
            added.Add(new PinnedApp
            {
                Name = shell ? (ShellName(p) ?? p) : NameOf(p),
                Path = p,
                Icon = IconOf(p),
            });
        }
        return added;
    }

    public static bool IsShell(string path)
        => path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every item, with folder contents flattened.</summary>
    public static IEnumerable<PinnedApp> All(List<PinnedApp> apps)
        => apps.SelectMany(a => a.Items ?? [a]).Where(a => !IsFeature(a.Path));

    // ---- Dock-only features ----------------------------------------------
    //
    // A Feature is pinned under a "welvavel:" path. Features stay out of the
    // apps list.

    public const string FeaturePrefix = "welvavel:";

    public static bool IsFeature(string? path)
        => path is not null && path.StartsWith(FeaturePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Features that may be moved out of app folders into a feature folder of their own.
    /// </summary>
    public static readonly HashSet<string> FolderFeatures =
    [
        "dnd", "pin", "find", "calc", "convert", "focus", "memo", "todo", "routines", "clips", "finance", "git",
        "capture", "qr", "meet", "captions", "music", "mixer", "stats", "sysinfo", "games", "fun", "mail", "rooms",
        "achv", "emoji", "notes",
    ];

    public static readonly string[] DockDefault =
    [
        "dnd", "pin", "apps", "find", "calc", "convert", "focus", "memo", "todo", "routines", "clips", "finance", "git",
        "capture", "qr", "meet", "captions", "music", "mixer", "stats", "sysinfo", "games", "fun", "mail", "rooms",
        "achv", "emoji", "notes", "settings",
    ];

    public static void MigrateFeatureItems()
    {
        // This returns early when no app folder holds a feature, so a settings write happens only
        // when there is something to migrate.
        if (!SettingsStore.Current.Apps.Any(a => (a.Items ?? []).Any(x => IsFeature(x.Path))))
            return;
        SettingsStore.Update(s =>
        {
            var order = s.DockOrder.Count > 0 ? s.DockOrder : DockDefault.ToList();
            var at = order.IndexOf("apps") + 1;          // new folders go right after the apps entry
            foreach (var folder in s.Apps.Where(a => a.Items?.Any(x => IsFeature(x.Path)) == true).ToList())
            {
                // Only features listed in FolderFeatures and not already in some feature folder
                // are carried over, with duplicates removed; the rest are dropped along with their
                // shortcuts.
                var features = folder.Items!.Where(x => IsFeature(x.Path)).Select(x => x.Path[FeaturePrefix.Length..])
                                            .Where(FolderFeatures.Contains).Distinct().Where(k => !s.FeatFolders.Any(f => f.Items.Contains(k))).ToList();
                // features that already have a folder of their own keep it; the rest get one named after their old dock folder
                folder.Items.RemoveAll(x => IsFeature(x.Path));
                if (folder.Items.Count == 0) s.Apps.Remove(folder);
                if (features.Count == 0) continue;
                var ff = new FeatFolder { Name = folder.Name, Color = folder.Color, Items = features };
                s.FeatFolders.Add(ff);
                // at is incremented so that several migrated folders keep their dock order one
                // after another. If "apps" is missing, IndexOf gives -1 and the folders start at
                // position 0.
                order.Insert(Math.Clamp(at++, 0, order.Count), "ff:" + ff.Id);
            }
            s.DockOrder = order;
        });
        Log.Write("uygulamalar", "uygulama klasörlerindeki özellikler özellik klasörlerine taşındı");
    }

    /// <summary>One entry by id, plus the list that holds it (a folder's own, or the dock's).</summary>
    public static (PinnedApp app, List<PinnedApp> owner)? Find(List<PinnedApp> apps, string id)
    {
        foreach (var a in apps)
        {
            if (a.Id == id) return (a, apps);
            if (a.Items is { } items && items.FirstOrDefault(x => x.Id == id) is { } hit)
                return (hit, items);
        }
        return null;
    }

    /// <summary>Insert at the end of the dock when <paramref name="at"/> is null. Returns what was added.</summary>
    public static List<PinnedApp> Insert(List<PinnedApp> prepared, int? at)
    {
        var added = prepared.Where(p => !All(SettingsStore.Current.Apps).Any(a =>
            string.Equals(a.Path, p.Path, StringComparison.OrdinalIgnoreCase))).ToList();
        // Duplicates already anywhere on the dock, including inside folders, are dropped first.
        // The rest are then cut to the free slots, counted against top-level entries only, so a
        // full dock adds nothing.
        added = added.Take(Math.Max(0, MaxDock - SettingsStore.Current.Apps.Count)).ToList();
        if (added.Count == 0) return added;
        SettingsStore.Update(s =>
        {
            var o = Math.Clamp(at ?? s.Apps.Count, 0, s.Apps.Count);
            s.Apps.InsertRange(o, added);
        });
        Log.Write("uygulamalar", "eklendi: " + string.Join(", ", added.Select(a => a.Name)));
        return added;
    }

    public static void Remove(string id)
    {
        SettingsStore.Update(s =>
        {
            s.Apps.RemoveAll(a => a.Id == id);
            foreach (var a in s.Apps)
                a.Items?.RemoveAll(a => a.Id == id);
        });
    }

    /// <summary>Drop <paramref name="moving"/> onto <paramref name="target"/> (or onto empty dock space): a folder named <paramref name="name"/> is born.</summary>
    public static void MakeFolder(string? target, string? moving, string name)
    {
        SettingsStore.Update(s =>
        {
            var folder = new PinnedApp { Name = name, Items = [] };
            var at = target is null ? s.Apps.Count : s.Apps.FindIndex(a => a.Id == target);
            if (at < 0) at = s.Apps.Count;
            if (moving is not null && s.Apps.FindIndex(a => a.Id == moving && a.Items is null) is var mi and >= 0 && mi < at) at--;
            // Dropping onto empty space adds a new top-level slot, so it is refused when the dock
            // is full. Dropping onto a target reuses the target's slot, so no check is made then.
            if (target is null && s.Apps.Count >= MaxDock) throw new InvalidOperationException(L.T("Dock'ta yer kalmadı (en çok 10 öğe).", "The dock is full (10 items max)."));
            foreach (var id in new[] { target, moving })
                if (id is not null && Find(s.Apps, id) is { } hit && hit.app.Items is null)
                {
                    hit.owner.Remove(hit.app);
                    folder.Items!.Add(hit.app);
                }
            // at is clamped again because removing the target and the moving item above shortens
            // the list, which may leave at past the end.
            s.Apps.Insert(Math.Clamp(at, 0, s.Apps.Count), folder);
        });
    }

    public static void MoveToFolder(string id, string folderId)
    {
        SettingsStore.Update(s =>
        {
            if (s.Apps.FirstOrDefault(a => a.Id == folderId && a.Items is not null) is not { } folder) return;
            // An item already in this folder is left where it is, so moving it there again does
            // not reorder or duplicate it.
            if (Find(s.Apps, id) is { } hit && hit.app.Items is null && !ReferenceEquals(hit.owner, folder.Items))
            {
                hit.owner.Remove(hit.app);
                folder.Items!.Add(hit.app);
            }
        });
    }

    /// <summary>Drag an item out of its folder, optionally leaving it at <paramref name="at"/>.</summary>
    public static void MoveOut(string id, int? at = null)
    {
        SettingsStore.Update(s =>
        {
            if (Find(s.Apps, id) is not { } hit || ReferenceEquals(hit.owner, s.Apps)) return;
            if (IsFeature(hit.app.Path)) { hit.owner.Remove(hit.app); return; }    // Features only live inside folders: out of one just removes its shortcut
            if (s.Apps.Count >= MaxDock) throw new InvalidOperationException(L.T("Dock'ta yer kalmadı (en çok 10 öğe).", "The dock is full (10 items max)."));
            // folderAt is taken before the item is removed, and by default the item lands right
            // after its old folder.
            var folderAt = s.Apps.FindIndex(a => ReferenceEquals(a.Items, hit.owner));
            hit.owner.Remove(hit.app);
            s.Apps.Insert(Math.Clamp(at ?? folderAt + 1, 0, s.Apps.Count), hit.app);
        });
    }

    public static void Dissolve(string folderId)
    {
        SettingsStore.Update(s =>
        {
            var idx = s.Apps.FindIndex(a => a.Id == folderId && a.Items is not null);
            if (idx < 0) return;
            var contents = s.Apps[idx].Items!.Where(a => !IsFeature(a.Path)).ToList();       // Features go away with the folder
            // The check counts the dock without this folder plus its non-feature contents, so
            // dissolving never pushes the dock past MaxDock. Nothing is changed before the throw.
            if (s.Apps.Count - 1 + contents.Count > MaxDock) throw new InvalidOperationException(L.T("İçindekiler dock'a sığmıyor (en çok 10 öğe).", "Its apps don't fit on the dock (10 items max)."));
            s.Apps.RemoveAt(idx);
            s.Apps.InsertRange(idx, contents);
        });
    }

    /// <summary>
    /// Dock caps at 10 slots. If more pins were added earlier the rest
    /// would simply never show: so anything beyond the cap moves into a
    /// "More" folder.
    /// </summary>
    public static void FitDock()
    {
        if (SettingsStore.Current.Apps.Count <= MaxDock) return;
        SettingsStore.Update(s =>
        {
            // Nine entries stay and everything from the tenth on goes into the new folder. Folders
            // among the overflow are flattened into it, because a folder cannot sit inside a
            // folder.
            var overflow = s.Apps.Skip(MaxDock - 1).ToList();                // one slot stays for the new folder
            s.Apps = s.Apps.Take(MaxDock - 1).ToList();
            s.Apps.Add(new PinnedApp
            {
                Name = L.T("Diğer", "More"),
                Items = overflow.SelectMany(a => a.Items ?? [a]).ToList(),
            });
        });
        Log.Write("uygulamalar", "dock'a sığmayan öğeler \"Diğer\" klasörüne toplandı");
    }

    public static void SetFolderColor(string folderId, string? color)
    {
        SettingsStore.Update(s =>
        {
            if (s.Apps.FirstOrDefault(a => a.Id == folderId && a.Items is not null) is { } folder)
                folder.Color = color;
        });
    }

    /// <summary>A folder's own icon: one of the built-in symbols ("i:" plus a short key) or an image (a data:image/png URL). Anything else is turned away.</summary>
    public static string? FolderIcon(string? v)
        => v is null || Regex.IsMatch(v, @"^i:[a-zA-Z0-9]{1,24}$") ? v
         : v.StartsWith("data:image/png;base64,") && v.Length <= 400000
           && Regex.IsMatch(v.AsSpan(22).ToString(), "^[A-Za-z0-9+/=]+$") ? v : null;

    public static void SetFolderIcon(string folderId, string? icon)
    {
        SettingsStore.Update(s =>
        {
            if (s.Apps.FirstOrDefault(a => a.Id == folderId && a.Items is not null) is { } folder)
                folder.Icon = FolderIcon(icon);
        });
    }

    /// <summary>Drag-and-drop reorder: rearrange the dock order, keeping anything not listed at the end.</summary>
    public static void Reorder(IReadOnlyList<string> ids)
    {
        SettingsStore.Update(s =>
        {
            var byId = s.Apps.ToDictionary(a => a.Id);
            var rest = ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            // Ids that are unknown are ignored, and entries missing from ids keep their relative
            // order after the listed ones. A duplicate id in the list adds that entry twice.
            rest.AddRange(s.Apps.Where(a => !ids.Contains(a.Id)));
            s.Apps = rest;
        });
    }

    public static void Rename(string id, string name)
    {
        SettingsStore.Update(s =>
        {
            // Feature shortcuts keep their own names. A blank name is ignored, and any name is
            // trimmed and cut to 40 characters.
            if (Find(s.Apps, id) is { } hit && !IsFeature(hit.app.Path) && name.Trim().Length > 0)
                hit.app.Name = name.Trim().Length > 40 ? name.Trim()[..40] : name.Trim();
        });
    }

    public static void Launch(PinnedApp app) => Open(app.Path);

    public static void Open(string path, string args = "")
    {
        if (IsShell(path))
        {
            Process.Start("explorer.exe", path);
            return;
        }
        var psi = new ProcessStartInfo(path) { UseShellExecute = true, Arguments = args };
        var dir = Path.GetDirectoryName(path);
        // Only an existing .exe gets its own folder as the working directory; other files and
        // folders open with the shell's default.
        if (File.Exists(path) && dir is not null && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
            psi.WorkingDirectory = dir;
        Process.Start(psi);
    }

    /// <summary>Anything shaped like a program to run: X.exe/.bat/.cmd /.msc, optionally followed by arguments.</summary>
    static readonly Regex ProgramRx = new(@"^""?(?<exe>[^""]+?\.(?:exe|bat|cmd|msc))""?(?:\s+(?<args>.*))?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool LooksLikeProgram(string text) => ProgramRx.IsMatch(text.Trim());

    /// <summary>
    /// Turn a program string into something Process.Start can run: an absolute path, or a bare file name
    /// resolved through App Paths, then PATH, then the file index (prepackaged Microsoft apps live under
    /// WindowsApps: never on PATH, so the index may be the only thing that knows them).
    /// The third element is the name to show and index.
    /// </summary>
    public static (string run, string args, string? label)? ResolveProgram(string text, FileIndex? index)
    {
        var m = ProgramRx.Match(text.Trim());
        if (!m.Success) return null;
        var exe = Environment.ExpandEnvironmentVariables(m.Groups["exe"].Value.Trim());
        var args = m.Groups["args"].Value.Trim();
        if (Path.IsPathRooted(exe))
            return File.Exists(exe) ? (exe, args, exe) : null;
        // A name holding a slash is relative, and relative paths are not resolved against any
        // directory, so null is returned.
        if (exe.IndexOfAny(['\\', '/']) >= 0) return null;                 // a relative path isn't something we can point at
        // The HKCU App Paths entry is read before HKLM, so a per-user registration wins over a
        // machine-wide one.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                if (key?.GetValue(null) is string p)
                {
                    p = Environment.ExpandEnvironmentVariables(p.Trim().Trim('"'));
                    if (File.Exists(p)) return (p, args, exe);
                }
            }
            catch { /* registry view unavailable */ }
        }
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                var full = Path.Combine(Environment.ExpandEnvironmentVariables(dir.Trim('"')), exe);
                if (File.Exists(full)) return (full, args, exe);
            }
            catch { /* not a valid path entry */ }
        }
        // The index spans tens of thousands of files: so only exact names, and only where a program is allowed
        // to be (caches and installer stubs carry the same names but none of them is something to launch).
        if (index is null) return null;
        // Only exact file-name matches are kept, outside installer and cache folders, and the file
        // must still exist. Program Files locations are preferred, and among equals the shortest
        // path wins.
        var hit = index.Search(exe, 300).Item1.Where(h => !h.Dir && h.Name.Equals(exe, StringComparison.OrdinalIgnoreCase)
                                                         && !NotAProgramPlace(h.Path) && File.Exists(h.Path))
                       .OrderBy(h => ProgramPlaceRank(h.Path)).ThenBy(h => h.Path.Length).FirstOrDefault();
        return hit is null ? null : (hit.Path, args, hit.Path);
    }

    static bool NotAProgramPlace(string path)
        => new[] { @"\Windows\WinSxS\", @"\Windows\Installer\", @"\Windows\servicing\", @"\$Recycle.Bin\",
                   @"\AppData\Local\Temp\", @"\Package Cache\", @"\Downloaded Installations\" }
           .Any(x => path.Contains(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>Prefer apps the machine is actually set up with over whatever else happens to carry the same name.</summary>
    static int ProgramPlaceRank(string path)
        => new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                   Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") }
          .Any(p => p.Length > 0 && path.StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)) ? 0 : 1;

    public static void Reveal(string path)
    {
        if (IsShell(path)) { Process.Start("explorer.exe", "shell:AppsFolder"); return; }
        if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
        else if (Directory.Exists(path)) Process.Start("explorer.exe", $"\"{path}\"");
    }

    /// <summary>Name an app by its own metadata (file description, then product name), falling back to its file name.</summary>
    public static string NameOf(string path)
    {
        if (Directory.Exists(path)) return new DirectoryInfo(path).Name;
        if (Path.GetExtension(path).ToLowerInvariant() == ".exe")
        {
            try
            {
                var v = FileVersionInfo.GetVersionInfo(path);
                var name = (v.FileDescription ?? "").Trim();
                // A description of one character, or of 32 or more, is treated as unusable, and
                // the product name and then the file name are tried instead.
                if (name.Length is > 1 and < 32) return name;
                name = (v.ProductName ?? "").Trim();
                if (name.Length is > 1 and < 32) return name;
            }
            catch { /* metadata unreadable */ }
        }
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>Built-in Windows apps by their names in several languages: the URI (or program) that opens them, and the label to show.</summary>
    static readonly (string[] names, string uri, string label)[] Builtin =
    [
        (["clock", "alarmsclock", "saat", "alarmlar", "alarmlarvesaat", "alarm", "uhr", "horloge", "reloj", "relogio", "klok", "часы", "時計", "시계", "时钟"], "ms-clock:", "Clock"),
        (["calculator", "hesapmakinesi", "hesapmakinasi", "rechner", "calculatrice", "calculadora", "rekenmachine", "калькулятор", "電卓", "계산기", "计算器"], "calculator:", "Calculator"),
        (["notepad", "notdefteri", "editor", "blocnotes", "blocdenotas", "blocodenotas", "kladblok", "блокнот", "メモ帳", "메모장", "记事本"], "", "Notepad"),
        (["settings", "ayarlar", "windowsayarlari", "einstellungen", "parametres", "configuracion", "configuracoes", "instellingen", "параметры", "設定", "설정", "设置"], "ms-settings:", "Settings"),
        (["photos", "fotograflar", "fotos", "fotoweergave", "фотографии", "フォト", "사진", "照片"], "ms-photos:", "Photos"),
        (["camera", "kamera", "camara", "камера", "カメラ", "카메라", "相机"], "microsoft.windows.camera:", "Camera"),
        (["snippingtool", "ekranalintisiaraci", "ekranalintisi", "kesmearaci", "ausschneidetool", "outildecapture", "recortes", "knipprogramma", "ножницы", "切り取り領域とスケッチ", "캡처도구", "截图工具"], "ms-screenclip:", "Snipping Tool"),
        (["fileexplorer", "explorer", "dosyagezgini", "gezgin", "explorador", "explorateur", "verkenner", "проводник", "エクスプローラー", "파일탐색기", "文件资源管理器"], "explorer.exe", "File Explorer"),
        (["taskmanager", "gorevyoneticisi", "aufgabenmanager", "gestionnairedestaches", "administradordetareas", "диспетчерзадач", "タスクマネージャー", "작업관리자", "任务管理器"], "taskmgr.exe", "Task Manager"),
        (["paint", "boya", "ペイント", "그림판", "画图"], "mspaint.exe", "Paint"),
        (["controlpanel", "denetimmasasi", "systemsteuerung", "panneaudeconfiguration", "paneldecontrol", "configuratiescherm", "панельуправления", "コントロールパネル", "제어판", "控制面板"], "control.exe", "Control Panel"),
        (["commandprompt", "komutistemi", "eingabeaufforderung", "invitedecommandes", "simbolodelsistema", "opdrachtprompt", "команднаястрока", "コマンドプロンプト", "명령프롬프트", "命令提示符"], "cmd.exe", "Command Prompt"),
        (["weather", "havadurumu", "wetter", "meteo", "eltiempo", "clima", "weer", "погода", "天気", "날씨", "天气"], "msnweather:", "Weather"),
        (["maps", "haritalar", "karten", "cartes", "mapas", "kaarten", "карты", "マップ", "지도", "地图"], "bingmaps:", "Maps"),
        (["microsoftstore", "magaza", "store", "mağaza"], "ms-windows-store:", "Microsoft Store"),
    ];

    /// <summary>
    /// Find the most plausible match for "Open X": apps on the dock first,
    /// then Start menu entries (".lnk"), then OS builtins. Exact name beats
    /// contains, so "chrome" finds Google Chrome, not ChromeUpdate.
    /// </summary>
    public static (string path, string name)? FindByName(string query)
    {
        if (FindByNameIn(query) is { } hit) return hit;
        var q = Normalize(query);
        foreach (var (names, uri, label) in Builtin)
            if (names.Any(n => Normalize(n) == q))
            {
                // Prefer an installed app, found under any of its other names, over the built-in URI.
                foreach (var n in names)
                    if (Normalize(n) != q && n.Length >= 3 && FindByNameIn(n) is { } alt) return alt;
                // An entry with an empty URI, such as Notepad, is only reached through an
                // installed app; when none is found the search falls through to null.
                if (uri.Length > 0) return (uri, label);
            }
        return null;
    }

    /// <summary>The dock and the Start menu only: these are what "Open X" means.</summary>
    static (string path, string name)? FindByNameIn(string query)
    {
        var q = Normalize(query);
        if (q.Length == 0) return null;
        var apps = All(SettingsStore.Current.Apps).ToList();
        // An exact name match on the dock is tried before any containment match. Containment is
        // checked both ways, so the query may sit inside the name or the name inside the query.
        var app = apps.FirstOrDefault(a => Normalize(a.Name) == q) ??
                  apps.FirstOrDefault(a => Normalize(a.Name).Contains(q) || q.Contains(Normalize(a.Name)));
        if (app is not null) return (app.Path, app.Name);

        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        };
        var hits = new List<(string path, string name, int score)>();
        foreach (var root in roots.Where(Directory.Exists))
        {
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(root, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }); }
            catch { continue; }
            foreach (var f in files)
            {
                // Shortcuts and direct executables only — never schematics,
                // images, whatever else happens to live on the Desktop.
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext is not (".lnk" or ".url" or ".exe")) continue;
                var n = Normalize(Path.GetFileNameWithoutExtension(f));
                if (n.Contains("uninstall") || n.Contains("kaldir")) continue;
                var tier = Tier(n, q);
                if (tier < 0) continue;
                // The score puts the tier in the thousands and the name length below that, so any
                // exact match beats any prefix match, and within a tier the shorter name wins. For
                // example, an exact "chrome" scores 6 and a prefix "chromeupdate" scores 1012.
                hits.Add((f, Path.GetFileNameWithoutExtension(f), tier * 1000 + n.Length));
            }
        }
        foreach (var (name, parsing) in AppsFolder())
        {
            // Apps without a file of their own, as shell: links.
            var n = Normalize(name);
            if (n.Contains("uninstall") || n.Contains("kaldir")) continue;
            // The +1 makes a Start menu or desktop file win over an AppsFolder entry with the same
            // tier and length.
            if (Tier(n, q) is var tier and >= 0) hits.Add((parsing, name, tier * 1000 + n.Length + 1));
        }
        var best = hits.OrderBy(h => h.score).FirstOrDefault();
        return best.path is null ? null : (best.path, best.name);
    }

    static int Tier(string n, string q)
        => n == q ? 0 : n.StartsWith(q) ? 1 : n.Contains(q) ? 2 : -1;

    /// <summary>Apps whose name holds every word of the query: an exact name first, then names starting with the first word, shorter names first.</summary>
    public static List<(string launch, string name)> Search(string query, int max)
    {
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Normalize).Where(t => t.Length > 0).ToArray();
        if (terms.Length == 0) return [];
        var q = string.Concat(terms);
        return AppsFolder()
            .Select(a => (launch: a.launch, name: a.name, norm: Normalize(a.name)))
            .Where(a => terms.All(t => a.norm.Contains(t)) && !a.norm.Contains("uninstall") && !a.norm.Contains("kaldir"))
            .OrderBy(a => a.norm == q ? 0 : a.norm.StartsWith(terms[0]) ? 1 : 2)
            .ThenBy(a => a.norm.Length)
            .GroupBy(a => a.norm)
            .Select(g => g.First())
            .Take(max)
            .Select(a => (a.launch, a.name))
            .ToList();
    }

    // ---- every app the machine knows ----

    static List<(string name, string launch)>? appsFolder;
    static DateTime appsFolderAt;
    static readonly object appsFolderGate = new();

    /// <summary>Every entry on the apps screen, as shell:AppsFolder links that explorer.exe can open.</summary>
    static List<(string name, string launch)> AppsFolder()
    {
        // The cache is checked once without the lock as the fast path, then again inside it, so
        // callers that wait on the lock reuse the list the first one built instead of enumerating
        // the shell again.
        if (appsFolder is { } cached && DateTime.UtcNow - appsFolderAt < TimeSpan.FromMinutes(10)) return cached;
        lock (appsFolderGate)
        {
            if (appsFolder is { } again && DateTime.UtcNow - appsFolderAt < TimeSpan.FromMinutes(10)) return again;
            List<(string name, string launch)> fresh;
            try
            {
                // Shell needs an STA thread; the list is cached for ten minutes.
                fresh = Sta.Run(() =>
                {
                    var list = new List<(string name, string launch)>();
                    dynamic? shell = null, folder = null, items = null;
                    try
                    {
                        shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
                        folder = shell.NameSpace("shell:AppsFolder");
                        items = folder.Items();
                        foreach (dynamic item in items)
                        {
                            string name = item.Name, parsing = item.Path;
                            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(parsing))
                                list.Add((name, @"shell:AppsFolder\" + parsing));    // explorer.exe takes that spelling; the bare parsing name is an invalid URI
                            // Each item is released as soon as it has been read, so a long app
                            // list does not hold thousands of COM objects until the GC runs.
                            Marshal.FinalReleaseComObject(item);
                        }
                    }
                    finally { foreach (var o in new object?[] { items, folder, shell }) if (o is not null && Marshal.IsComObject(o)) Marshal.FinalReleaseComObject(o); }
                    return list;
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex) { Log.Write("uygulamalar", $"Tüm uygulamalar listesi okunamadı: {ex.Message}"); return appsFolder ?? []; }
            appsFolder = fresh;
            appsFolderAt = DateTime.UtcNow;
            return fresh;
        }
    }

    internal static string Normalize(string s)
    {
        // Lowercasing with tr-TR maps 'I' to 'ı', and the map then folds 'ı' and the other Turkish
        // letters to ASCII. With this, "KALDIR" and "kaldır" both normalise to "kaldir", and
        // spaces and punctuation are dropped, so "Not Defteri" becomes "notdefteri".
        s = s.Trim().ToLower(new System.Globalization.CultureInfo("tr-TR"));
        var map = new Dictionary<char, char> { ['ı'] = 'i', ['ğ'] = 'g', ['ü'] = 'u', ['ş'] = 's', ['ö'] = 'o', ['ç'] = 'c' };
        return new string([.. s.Select(c => map.GetValueOrDefault(c, c)).Where(char.IsLetterOrDigit)]);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SIZE { public int cx; public int cy; }

    /// <summary>A file's icon as a data URL: what the app surface's file listings show beside a name. Null for anything unreadable.</summary>
    public static string? IconOf(string path, int size = 96)
    {
        try
        {
            using var bmp = ShellImage(path, size) ?? System.Drawing.Icon.ExtractAssociatedIcon(path)?.ToBitmap();
            if (bmp is null) return null;
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception ex)
        {
            Log.Write("simge", $"{Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }

    /// <summary>A file's own contents as a picture (thumbnail) as a JPEG data URL. Null when there is nothing to show.</summary>
    public static string? ThumbOf(string path, int size)
    {
        try
        {
            using var bmp = ShellImage(path, size, iconOnly: false);
            if (bmp is null) return null;
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Jpeg);
            return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { return null; }
    }

    /// <summary>Like ThumbOf but PNG, with transparency kept; falls back to the file's icon.</summary>
    public static string? PreviewOf(string path, int size)
    {
        try
        {
            using var bmp = ShellImage(path, size, iconOnly: false);
            if (bmp is null) return IconOf(path, size);
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch { return IconOf(path, size); }
    }

/// <summary>A parsing name's human name ("Hesap Makinesi"): PIDLs never show in a Welvavel window.</summary>
    public static string? DisplayName(string parsingName) => ShellName(parsingName);

    static string? ShellName(string parsingName)
    {
        var iid = typeof(IShellItem).GUID;
        if (SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out var o) != 0 || o is not IShellItem item) return null;
        try
        {
            if (item.GetDisplayName(0, out var p) != 0 || p == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringUni(p); } finally { Marshal.FreeCoTaskMem(p); }
        }
        finally { Marshal.ReleaseComObject(item); }
    }

    // GDI+ cannot read Windows icon resources or themed shortcut-only metadata:
    // Explorer uses IShellItemImageFactory, the only API that yields the same icon.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    static extern int SHCreateItemFromParsingName(
        string path, IntPtr bc, [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object item);

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem
    {
        [PreserveSig] int BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        [PreserveSig] int GetParent(out IntPtr parent);
        [PreserveSig] int GetDisplayName(int sigdn, out IntPtr name);
    }

    static Bitmap? ShellImage(string path, int size, bool iconOnly = true)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var o) != 0 || o is not IShellItemImageFactory factory)
            return null;
        try
        {
            // SIIGBF_BIGGERSIZEOK, plus SIIGBF_ICONONLY when only the icon is wanted.
            if (factory.GetImage(new SIZE { cx = size, cy = size }, (iconOnly ? 4 : 0) | 1, out var hbmp) != 0 || hbmp == IntPtr.Zero)
                return null;
            // The HBITMAP belongs to this method once GetImage returns it, so it is deleted
            // whether or not the conversion succeeds.
            try { return FromHBitmap(hbmp); }
            finally { Native.DeleteObject(hbmp); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public IntPtr bmBits; }

    [DllImport("gdi32.dll")]
    static extern int GetObject(IntPtr h, int size, out BITMAP bm);

    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFOHEADER
    {
        public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant;
    }

    [DllImport("gdi32.dll")]
    static extern int GetDIBits(IntPtr dc, IntPtr hbmp, uint start, uint lines, [Out] byte[] bits, ref BITMAPINFOHEADER info, uint usage);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

    /// <summary>
    /// Turn a 32-bit HBITMAP into a Bitmap: fetch the raw pixels and build
    /// the bitmap from them, keeping the alpha channel.
    /// </summary>
    static Bitmap? FromHBitmap(IntPtr hbmp)
    {
        // A zero return, or a non-positive size, means there are no pixels to read, so null is
        // returned before anything is allocated.
        if (GetObject(hbmp, Marshal.SizeOf<BITMAP>(), out var bm) == 0 || bm.bmWidth <= 0 || bm.bmHeight <= 0) return null;
        var w = bm.bmWidth;
        var h = Math.Abs(bm.bmHeight);
        // A negative height asks GetDIBits for top-down rows, so row 0 of the buffer is the top
        // row and lines up with row 0 of the Bitmap.
        var info = new BITMAPINFOHEADER { biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
        var pixels = new byte[w * h * 4];
        var dc = GetDC(IntPtr.Zero);
        try
        {
            if (GetDIBits(dc, hbmp, 0, (uint)h, pixels, ref info, 0) == 0) return null;
        }
        finally { ReleaseDC(IntPtr.Zero, dc); }
        // A bitmap whose alpha bytes are all zero carries no alpha at all, so every pixel is then
        // forced opaque; otherwise an icon without an alpha channel would come out fully
        // transparent.
        bool hasAlpha = false;
        for (int i = 3; i < pixels.Length; i += 4)
            if (pixels[i] != 0) { hasAlpha = true; break; }

        // Copy the pixels row by row into a 32-bit ARGB bitmap.
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int i = 0; i < pixels.Length; i += 4)
            {
                var a = hasAlpha ? pixels[i + 3] : (byte)255;
                if (hasAlpha && a > 0 && a < 255)       // premultiplied source, straight-alpha target
                {
                    // GetImage hands back premultiplied pixels while Format32bppArgb is straight
                    // alpha, so each colour is divided back by alpha. With a=128 and a stored blue
                    // of 64, blue becomes 64*255/128 = 127. The Min(255) clamps rounding
                    // overshoot, and a=0 is skipped to avoid dividing by zero.
                    pixels[i] = (byte)Math.Min(255, pixels[i] * 255 / a);
                    pixels[i + 1] = (byte)Math.Min(255, pixels[i + 1] * 255 / a);
                    pixels[i + 2] = (byte)Math.Min(255, pixels[i + 2] * 255 / a);
                }
                pixels[i + 3] = a;
            }
            // The copy goes row by row because the Bitmap's Stride may be wider than w*4; copying
            // the whole buffer at once would shear the image whenever the two differ.
            for (int y = 0; y < h; y++)
                Marshal.Copy(pixels, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }
}
