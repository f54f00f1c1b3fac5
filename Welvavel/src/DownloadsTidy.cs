/*
 * Backs a view of the user's downloads folder and three actions on it, all working only on files
 * directly in that folder. Scan reads the folder without changing it and reports counts, old
 * installers, stale partial downloads, numbered duplicates and per-kind totals. Trash sends chosen
 * top-level files to the Recycle Bin. Organize moves files of chosen kinds into per-kind
 * subfolders and writes each move to an undo file. Undo reads that file, moves the files back and
 * removes kind folders left empty.
 */
using Microsoft.VisualBasic.FileIO;

namespace Welvavel;

/// <summary>
/// Welvavel'in indirilenler klasörü için gösterge ve temizlik alanı.
/// Yalnızca indirilenler klasöründeki dosyalara dokunur; silme Geri Dönüşüm Kutusu'nu kullanır,
/// klasörlere ayırma geri alınabilir.
/// </summary>
internal static class DownloadsTidy
{
    /// <summary>
    /// Stored list of [original path, new path] pairs, written by Organize and read by Undo and
    /// Scan.
    /// </summary>
    const string UndoFile = "indirilenler-geri-al.json";
    /// <summary>Tür → uzantılar. Listede olmayan uzantılar "other" sayılır.</summary>
    static readonly Dictionary<string, string[]> Kinds = new()
    {
        ["installer"] = [".exe", ".msi", ".msix", ".msixbundle", ".appx", ".appxbundle"],
        ["archive"] = [".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".iso"],
        ["image"] = [".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".bmp", ".svg", ".tif", ".tiff", ".avif", ".ico"],
        ["video"] = [".mp4", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".m4v"],
        ["audio"] = [".mp3", ".wav", ".flac", ".m4a", ".ogg", ".aac", ".opus", ".wma"],
        ["document"] = [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".csv", ".odt", ".ods", ".odp", ".rtf", ".md", ".epub", ".json", ".xml"],
    };
    /// <summary>
    /// Extensions of unfinished downloads: Organize never moves these, and Scan suggests them for
    /// cleanup after two days.
    /// </summary>
    static readonly string[] Partial = [".crdownload", ".part", ".partial", ".download", ".opdownload"];

    /// <summary>
    /// Önce ortam değişkeni, sonra Windows'un bilinen klasör yolu denenir; ikisi de olmazsa
    /// kullanıcı profilindeki standart Downloads klasörü kullanılır.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    public static string Folder
    {
        // Tries three sources in order: the environment variable, then the shell's known-folder
        // path, then the profile's Downloads folder; the first two are used only if the directory
        // exists.
        get
        {
            var env = Environment.GetEnvironmentVariable("WELVAVEL_DOWNLOADS_DIR");
            if (env is { Length: > 0 } && Directory.Exists(env)) return env;
            try
            {
                // İndirilenler klasörü.
                if (SHGetKnownFolderPath(new("374DE290-123F-4565-9164-39C4925E467B"), 0, 0, out var p) == 0)
                {
                    // The shell allocates the returned string, so it is freed in finally even when
                    // the path is rejected.
                    try
                    {
                        var ps = System.Runtime.InteropServices.Marshal.PtrToStringUni(p);
                        if (ps is { Length: > 0 } && Directory.Exists(ps)) return ps;
                    }
                    finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p); }
                }
            }
            catch { }
            // This fallback is returned without checking that it exists.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    /// <summary>
    /// Extensions carry their leading dot and match without regard to case, so ".PDF" gives
    /// "document"; a file with no extension gives "other".
    /// </summary>
    static string KindOf(string ext) =>
        Kinds.FirstOrDefault(k => k.Value.Contains(ext, StringComparer.OrdinalIgnoreCase)).Key ?? "other";
    /// <summary>
    /// Organize builds destination folders from this name.
    /// </summary>
    static string FolderName(string kind) => kind switch
    {
        "installer" => L.T("Kurulumlar", "Installers"),
        "archive" => L.T("Arşivler", "Archives"),
        "image" => L.T("Resimler", "Images"),
        "video" => L.T("Videolar", "Videos"),
        "audio" => L.T("Müzik", "Music"),
        "document" => L.T("Belgeler", "Documents"),
        _ => L.T("Diğer", "Other"),
    };

    /// <summary>
    /// Time is Unix seconds of the later of the last-write and creation times.
    /// </summary>
    public sealed record Item(string Path, string Name, long Size, long Time, string Kind);

    /// <summary>Gösterge ve temizlik önerileri: klasördeki dosyalar taranır, hiçbir dosyaya dokunulmaz.</summary>
    public static object Scan()
    {
        var folder = Folder;
        var files = new List<Item>();
        int folders = 0;
        try
        {
            // Only the folder's own entries are listed; subfolders are not searched.
            foreach (var e in new DirectoryInfo(folder).EnumerateFileSystemInfos())
            {
                if (e.Attributes.HasFlag(FileAttributes.Hidden) || e.Attributes.HasFlag(FileAttributes.System)) continue;
                if (e is DirectoryInfo) { folders++; continue; }      // Kullanıcının klasörleri yalnızca sayılır.
                if (e is not FileInfo f) continue;
                if (f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // Taking the newer timestamp means a file that arrived recently but kept an old
                // write time is still counted as new.
                files.Add(new(f.FullName, f.Name, f.Length, new DateTimeOffset(Max(f.LastWriteTime, f.CreationTime)).ToUnixTimeSeconds(), KindOf(f.Extension)));
            }
        }
        catch (Exception e) { Log.Write("indirilenler", $"okunamadı: {e.Message}"); }

        var now = Time.Now;
        // En az 14 günlük kurulum dosyaları ve en az 2 günlük yarım kalmış indirmeler önerilir.
        long ageDays(Item i) => (now - i.Time) / 86400;
        // Old installers are sorted largest first.
        var log = files.Where(i => i.Kind == "installer" && ageDays(i) >= 14).OrderByDescending(i => i.Size).ToList();
        var partials = files.Where(i => Partial.Contains(Path.GetExtension(i.Name), StringComparer.OrdinalIgnoreCase) && ageDays(i) >= 2).ToList();
        // "Dosya (2).ext": aslı klasörde varsa ve boyutu aynıysa kopya sayılır.
        var byName = files.ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
        // "report (2).pdf" gives base "report" and ext ".pdf", so it is a copy only if
        // "report.pdf" exists with the same byte size; "notes (3)" with no extension looks up
        // "notes".
        var copies = files.Where(i => System.Text.RegularExpressions.Regex.Match(i.Name, @"^(?<base>.+?) \((?<n>\d{1,3})\)(?<ext>\.[^.]+)?$") is { Success: true } m
            && byName.TryGetValue(m.Groups["base"].Value + m.Groups["ext"].Value, out var orig) && orig.Size == i.Size).ToList();
        // Partial downloads are left out here to match Organize, which skips them.
        var sortable = files.Where(i => !Partial.Contains(Path.GetExtension(i.Name), StringComparer.OrdinalIgnoreCase)).ToList();

        // Projects items to lowercase property names for the returned object.
        object List(IEnumerable<Item> xs) => xs.Select(i => new { path = i.Path, name = i.Name, size = i.Size, time = i.Time, kind = i.Kind }).ToList();
        return new
        {
            folder,
            files = files.Count,
            folders,
            size = files.Sum(i => i.Size),
            log = List(log),
            dups = List(copies),
            partial = List(partials),
            // Yarım kalmamış dosyalar türlerine göre: her tür klasörüne kaç dosya ve ne kadar yer gideceğini gösterir.
            orderable = sortable.GroupBy(i => i.Kind)
                .OrderByDescending(g => g.Count())
                .Select(g => new { kind = g.Key, folder = FolderName(g.Key), files = g.Count(), size = g.Sum(i => i.Size) }).ToList(),
            orderableCount = sortable.Count,
            canUndo = Store.Load<List<string[]>>(UndoFile).Count > 0,
        };
    }

    /// <summary>Seçilen dosyaları Geri Dönüşüm Kutusu'na gönderir; yalnızca doğrudan indirilenler klasöründeki dosyalara dokunur.</summary>
    public static int Trash(IEnumerable<string> paths)
    {
        // The trailing backslash is trimmed because GetDirectoryName returns the parent without
        // one; "C:\Users\x\Downloads\" would otherwise never match.
        var folder = Path.GetFullPath(Folder).TrimEnd('\\');
        int n = 0;
        foreach (var p in paths)
        {
            try
            {
                var f = Path.GetFullPath(p);
                // A path inside a subfolder, such as a kind folder, has a different parent and is
                // skipped.
                if (!string.Equals(Path.GetDirectoryName(f), folder, StringComparison.OrdinalIgnoreCase) || !File.Exists(f)) continue;
                // Each failure is logged and does not stop the remaining paths.
                FileSystem.DeleteFile(f, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                n++;
            }
            catch (Exception e) { Log.Write("indirilenler", $"silinemedi: {Path.GetFileName(p)}: {e.Message}"); }
        }
        Log.Write("indirilenler", $"{n} dosya Geri Dönüşüm Kutusu'na");
        return n;
    }

    /// <summary>Seçilen türlerdeki dosyaları tür klasörlerine taşır. Ad çakışırsa numara eklenir; taşımalar geri alma için kaydedilir.</summary>
    public static int Organize(IEnumerable<string> kinds)
    {
        // Kind names are the Kinds keys plus "other".
        var want = kinds.ToHashSet();
        var folder = Folder;
        var log = new List<string[]>();
        // Only top-level files are listed, so files already inside kind folders are not moved
        // again.
        foreach (var f in new DirectoryInfo(folder).EnumerateFiles())
        {
            if (f.Attributes.HasFlag(FileAttributes.Hidden) || f.Attributes.HasFlag(FileAttributes.System)) continue;
            if (f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            if (Partial.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)) continue;
            var kind = KindOf(f.Extension); if (!want.Contains(kind)) continue;
            try
            {
                var dir = Path.Combine(folder, FolderName(kind));
                Directory.CreateDirectory(dir);
                // Ad çakışmasında numara ekle: var olan dosyanın üzerine yazılmasın.
                var path = Path.Combine(dir, f.Name);
                // If "setup.exe" already exists in the target folder, the names tried next are
                // "setup (2).exe", "setup (3).exe", and so on.
                var n = 2;
                while (File.Exists(path)) path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(f.Name)} ({n++}){f.Extension}");
                // The source path is read first because MoveTo changes the FileInfo's FullName to
                // the new path.
                var from = f.FullName;
                f.MoveTo(path);
                log.Add([from, path]);
            }
            catch (Exception e) { Log.Write("indirilenler", $"taşınamadı: {f.Name}: {e.Message}"); }
        }
        // This replaces the previous undo list, so only the latest Organize can be undone, and a
        // run that moves nothing clears it.
        Store.Save(UndoFile, log, false);
        Log.Write("indirilenler", $"{log.Count} dosya klasörlere ayrıldı");
        return log.Count;
    }

    /// <summary>Son "klasörlere ayırma"yı geri alır: boş kalan tür klasörleri silinir (içi dolu olanlara dokunulmaz).</summary>
    public static int Undo()
    {
        var log = Store.Load<List<string[]>>(UndoFile);
        int n = 0; var dirs = new HashSet<string?>();
        foreach (var pair in log)
        {
            // Entries whose moved file no longer exists, for example because the user moved or
            // deleted it, are skipped.
            if (pair.Length != 2 || !File.Exists(pair[1])) continue;
            try
            {
                var target = pair[0];
                int k = 2;
                while (File.Exists(target)) target = Path.Combine(Path.GetDirectoryName(pair[0])!, $"{Path.GetFileNameWithoutExtension(pair[0])} ({k++}){Path.GetExtension(pair[0])}");
                File.Move(pair[1], target);
                // The kind folders are recorded so that they can be removed once emptied.
                dirs.Add(Path.GetDirectoryName(pair[1]));
                n++;
            }
            catch (Exception e) { Log.Write("indirilenler", $"geri alınamadı: {Path.GetFileName(pair[1])}: {e.Message}"); }
        }
        // A folder is removed only when it has no entries at all; a folder that still holds other
        // files stays, and errors are ignored.
        foreach (var d in dirs)
            try { if (d is not null && Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
        // The list is cleared even for entries that were skipped or failed, so a second Undo does
        // nothing.
        Store.Save(UndoFile, new List<string[]>(), false);
        Log.Write("indirilenler", $"klasörlere ayırma geri alındı ({n} dosya)");
        return n;
    }

    /// <summary>
    /// Returns the later of the two times; Scan uses it to set each item's time.
    /// </summary>
    static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
}
