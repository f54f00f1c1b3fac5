/*
 * Keeps a capped, newest-first clipboard history, persisted as a DPAPI-encrypted JSON file with
 * images stored as separate PNG files. Capture reads the clipboard, skips content marked private,
 * turns it into a ClipItem and hands it to Add, which dedupes, moves the entry to the top, trims
 * the list and saves. The item list loads lazily on first use and is shared by every public call.
 * Each Save re-encrypts the whole list, notifies CloudSync and raises Changed; WritePlain replaces
 * the file and drops the cached list so the next access reloads it.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Welvavel;
// One clipboard entry. Images are stored as PNG bytes on disk (capped) and
// streamed as a small thumbnail; text/file lists are kept verbatim.
internal sealed class ClipItem
{
    /// <summary>
    /// The first 12 hex characters of a new GUID, so every entry gets a short, effectively unique
    /// key that also names its PNG file.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Kind { get; set; } = "text";   // text | image | files
    public string Text { get; set; } = "";       // text body, or newline-joined paths
    public string? Thumb { get; set; }           // data: URL for images
    /// <summary>
    /// The first 24 hex characters of the SHA-256 of the PNG bytes, which is 96 bits of the hash.
    /// </summary>
    public string? Hash { get; set; }            // image content hash (dedupe)
    public int W { get; set; }
    public int H { get; set; }
    public long Time { get; set; }
    public bool Pinned { get; set; }
}

internal static class ClipHistory
{
    // DPAPI-protected JSON file in the data dir, and a PNG store next to it.
    private static readonly string FilePath = Paths.Of("pano.dat");
    public static event Action? Changed;
    private static readonly string ImgDir = Paths.Of("pano");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Welvavel.pano.v1");

    /// <summary>
    /// Only unpinned entries count toward this limit, so the pinned ones can push the total above
    /// 60.
    /// </summary>
    private const int MaxItems = 60;            // hard cap; pinned entries survive
    private const int MaxText = 200_000;        // longer pastes are truncated
    private const int MaxPixels = 40_000_000;   // skip absurd screenshots

    private static List<ClipItem>? items;
    public static int Count => Items.Count;
    /// <summary>
    /// Loaded from disk on first access; setting the backing field to null forces a reload on the
    /// next access.
    /// </summary>
    private static List<ClipItem> Items => items ??= Load();

    // Pastes we initiate must not re-enter the history.
    private static long ignoreUntil;
    /// <summary>
    /// Math.Max keeps the later deadline, so a shorter call never cuts an already running ignore
    /// window.
    /// </summary>
    public static void IgnoreFor(int ms)
    { ignoreUntil = Math.Max(ignoreUntil, Environment.TickCount64 + ms); }
    public static bool Ignoring => Environment.TickCount64 < ignoreUntil;

    // Password managers mark their content with these formats; honoring them is the least
    // a clipboard manager must do before storing anything.
    public static bool IsPrivate(System.Windows.Forms.IDataObject d)
    {
        var f = d.GetFormats();
        if (f.Contains("ExcludeClipboardContentFromMonitorProcessing") ||
            f.Contains("Clipboard Viewer Ignore")) return true;
        // A 4-byte value of zero under this format means the content must not enter a history; any
        // non-zero value allows it.
        if (f.Contains("CanIncludeInClipboardHistory") &&
            d.GetData("CanIncludeInClipboardHistory") is MemoryStream ms && ms.Length >= 4)
            return BitConverter.ToInt32(ms.ToArray(), 0) == 0;
        return false;
    }

    public static void Capture()
    {
        // Returns early when history is off or inside an ignore window set by IgnoreFor.
        if (!SettingsStore.Current.ClipHistory || Environment.TickCount64 < ignoreUntil) return;
        // Another app may hold the clipboard open for a moment.
        System.Windows.Forms.IDataObject? d = null;
        // Up to 4 attempts, sleeping 40 ms after each failure, so at most about 160 ms is spent
        // waiting for the clipboard.
        for (int i = 0; i < 4 && d is null; i++)
        {
            try { d = System.Windows.Forms.Clipboard.GetDataObject(); }
            catch { Thread.Sleep(40); }
        }
        if (d is null) return;
        try
        {
            if (IsPrivate(d)) return;
            ClipItem? item = null;
            // Formats are tried in order: file list first, then non-blank text, then bitmap, so a
            // copy offering both files and text is stored as files.
            if (d.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) &&
                d.GetData(System.Windows.Forms.DataFormats.FileDrop) is string[] fs && fs.Length > 0)
                item = new ClipItem { Kind = "files", Text = string.Join("\n", fs) };
            else if (d.GetDataPresent(System.Windows.Forms.DataFormats.UnicodeText) &&
                     d.GetData(System.Windows.Forms.DataFormats.UnicodeText) is string s && s.Trim().Length > 0)
                item = new ClipItem { Kind = "text", Text = s.Length > MaxText ? s[..MaxText] : s };
            else if (d.GetDataPresent(System.Windows.Forms.DataFormats.Bitmap) &&
                     d.GetData(System.Windows.Forms.DataFormats.Bitmap) is Image img)
            {
                // The clipboard image is disposed once FromImage has copied what it needs.
                using (img) item = FromImage(img);
            }
            if (item is not null) Add(item);
        }
        catch (Exception ex) { Log.Write("pano", "okunamadı: " + ex.Message); }
    }

    private static ClipItem? FromImage(Image img)
    {
        // Images over 40 million pixels or under 2 pixels on either side yield null, so nothing is
        // added.
        if ((long)img.Width * img.Height > MaxPixels || img.Width < 2 || img.Height < 2) return null;
        using var raw = new MemoryStream();
        img.Save(raw, System.Drawing.Imaging.ImageFormat.Png);
        var png = raw.ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(png))[..24];
        var same = Items.FirstOrDefault(x => x.Kind == "image" && x.Hash == hash);
        // The existing object is returned, and Add then finds it by reference and moves it to the
        // top instead of storing a second file.
        if (same is not null) return same;   // identical image already stored

        var it = new ClipItem { Kind = "image", Hash = hash, W = img.Width, H = img.Height };
        Directory.CreateDirectory(ImgDir);
        File.WriteAllBytes(ImagePath(it), png);

        // Thumbnail: <=280x160 is plenty for the panel.
        double k = Math.Min(1, Math.Min(280d / img.Width, 160d / img.Height));
        using var thumb = new Bitmap(Math.Max(1, (int)(img.Width * k)), Math.Max(1, (int)(img.Height * k)));
        using (var g = Graphics.FromImage(thumb))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, 0, 0, thumb.Width, thumb.Height);
        }
        using var tm = new MemoryStream();
        thumb.Save(tm, System.Drawing.Imaging.ImageFormat.Png);
        it.Thumb = "data:image/png;base64," + Convert.ToBase64String(tm.ToArray());
        return it;
    }

    private static string ImagePath(ClipItem it) => Path.Combine(ImgDir, it.Id + ".png");

    private static void Add(ClipItem it)
    {
        var list = Items;
        // Text and file entries match by equal content; images match only when FromImage returned
        // the same stored object. Reusing the old object keeps its Id and pin state.
        var dupe = list.FirstOrDefault(x => x == it || (x.Kind == it.Kind && it.Kind != "image" && x.Text == it.Text));
        if (dupe is not null) list.Remove(dupe);   // re-copy → bump to top, keep pin state
        it = dupe ?? it;
        it.Time = Time.Now;
        list.Insert(0, it);
        Achievements.Hit("clip");
        // Cap: drop the oldest unpinned beyond the limit.
        foreach (var x in list.Where(x => !x.Pinned).Skip(MaxItems).ToList()) Remove(x);
        Save();
    }

    private static void Remove(ClipItem x)
    {
        Items.Remove(x);
        // Deleting the PNG is best effort; a failure is ignored and the entry is still gone from
        // the list.
        if (x.Kind == "image") { try { File.Delete(ImagePath(x)); } catch { } }
    }

    // ---- public surface ----
    public static object List() => new
    {
        enabled = SettingsStore.Current.ClipHistory,
        items = Items.Select(x => new { x.Id, x.Kind, x.Pinned, x.Time,
            thumb = x.Thumb,
            x.W, x.H,
            text = x.Text.Length > 3000 ? x.Text[..3000] : x.Text,  // preview only
            len = x.Text.Length > 20000 ? x.Text.Length               // grapheme count too costly
                  : new System.Globalization.StringInfo(x.Text).LengthInTextElements })  // emoji-aware
    };
    /// <summary>
    /// Returns null for unknown ids and for entries that are not text.
    /// </summary>
    public static string? TextOf(string id)
        => Items.FirstOrDefault(x => x.Id == id && x.Kind == "text")?.Text;

    public static bool Copy(string id)
    {
        var it = Items.FirstOrDefault(x => x.Id == id);
        if (it is null) return false;
        // Marks the next 600 ms as ignored so Capture does not record this clipboard write as a
        // new copy.
        IgnoreFor(600);   // our write must not re-offer itself / reset the clock
        switch (it.Kind)
        {
            case "text":
                System.Windows.Forms.Clipboard.SetText(it.Text);
                break;
            case "files":
                var sc = new System.Collections.Specialized.StringCollection();
                sc.AddRange(it.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries));
                System.Windows.Forms.Clipboard.SetFileDropList(sc);
                break;
            case "image":
                // A missing PNG returns false before any reordering or saving.
                if (!File.Exists(ImagePath(it))) return false;
                using (var img = Image.FromFile(ImagePath(it))) System.Windows.Forms.Clipboard.SetImage(img);
                break;
        }
        // A successful copy moves the entry to the top with a fresh time, like a new capture.
        Items.Remove(it); it.Time = Time.Now; Items.Insert(0, it); Save();
        return true;
    }

    public static void Pin(string id, bool on) { var it = Items.FirstOrDefault(x => x.Id == id); if (it is null) return; it.Pinned = on; Save(); }
    public static void Delete(string id) { var it = Items.FirstOrDefault(x => x.Id == id); if (it is null) return; Remove(it); Save(); }
    public static void Clear(bool all)
    {
        // With all false, pinned entries are kept.
        foreach (var x in Items.Where(x => all || !x.Pinned).ToList()) Remove(x);
        Save();
    }

    // ---- persistence: the raw, DPAPI-wrapped file (cloud-sync transport) ----
    public static byte[]? ReadPlain()
        => File.Exists(FilePath) ? ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
               DataProtectionScope.CurrentUser) : null;
    public static void WritePlain(byte[] json)
    { SafeWrite(FilePath, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser)); items = null; }

    private static List<ClipItem> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            // Any read, decrypt or parse failure is logged and yields an empty list.
            return JsonSerializer.Deserialize<List<ClipItem>>(raw, Json.Options) ?? new();
        }
        catch (Exception ex) { Log.Write("pano", "geçmiş okunamadı: " + ex.Message); return new(); }
    }

    private static void Save()
    {
        try { var raw = JsonSerializer.SerializeToUtf8Bytes(Items, Json.Options);
              SafeWrite(FilePath, ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) { Log.Write("pano", "geçmiş kaydedilemedi: " + ex.Message); }
        // Runs after the try block, so CloudSync and Changed are notified even when the write
        // failed.
        CloudSync.Touched("pano.dat");

        Changed?.Invoke();
    }

    private static void SafeWrite(string path, byte[] data)
    {
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        // Writing to a side file and then moving it over the target with overwrite means the
        // target is replaced in one step rather than rewritten in place.
        File.Move(tmp, path, true);
    }
}
