/*
 * Keeps rich-text notes in one JSON file that is loaded once into a static list. After each change
 * the whole list is passed to Store.Save, and every read or write of the list happens under the
 * Gate lock. Attached files are copied into a folder per note under the data directory, and each
 * note records both the source path and the copy. Saving runs the HTML through Clean, then deletes
 * the copies of attachments whose data-file tag no longer appears in the text. Titles turns stored
 * HTML into the short title and subtitle used by List, ForAi and MeetingIds.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>Metin notu — HTML gövde + ekli dosyalar.</summary>
sealed class TextNote {
    /// <summary>
    /// Created and Updated hold Time.Now seconds, and Updated drives the newest-first ordering.
    /// </summary>
    public string Id { get; set; } = "";
    public string Html { get; set; } = "";
    public long Created { get; set; }
    public long Updated { get; set; }
    public List<NoteFile> Files { get; set; } = new();
}
/// <summary>
/// Id appears in the note HTML as data-file="id". Copy is the path inside the note's folder, and
/// Original is the path the file was attached from.
/// </summary>
sealed class NoteFile {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Original { get; set; } = "";
    public string Copy { get; set; } = "";
    public long Size { get; set; }
}

/// <summary>Notlar notlar.json'da tutulur. Metin: düz HTML. Dosyalar nota KOPYALANIR —
///  kaynak silinse/taşınsa da not çalışır.</summary>
static class NoteStore
{
    const string File = "notlar.json";
    static List<TextNote>? all;   // notlar.json bir kez okunup bellekten yürütülür
    static readonly object Gate = new();
    /// <summary>
    /// Loaded on first use, and entries with an empty Id are dropped. It is only touched while Gate
    /// is held.
    /// </summary>
    static List<TextNote> All => all ??= Store.Load<List<TextNote>>(File).Where(n => n.Id.Length > 0).ToList();

    /// <summary>
    /// Each note's copies live in their own folder, named after the note id.
    /// </summary>
    static string Dir(string note) => Path.Combine(Paths.Data, "notlar", note);

    /// <summary>Not sayısı.</summary>
    public static int Count { get { lock (Gate) return All.Count; } }

    /// <summary>Not listesi — en son değişen üstte.</summary>
    public static object List()
    {
        // Each entry carries the derived title, subtitle and file count instead of the raw HTML.
        lock (Gate) return All.OrderByDescending(n => n.Updated).Select(n =>
        { (string t, string s) = Titles(n.Html); return new { n.Id, title = t, sub = s, n.Updated, fileCount = n.Files.Count }; }).ToList();
    }
    public static TextNote? Get(string id) { lock (Gate) return All.FirstOrDefault(n => n.Id == id); }

    /// <summary>AI için not özeti: en son değişenler + başlığı soruyla eşleşen notun düz yazısı
    ///  (en çok max karakter).</summary>
    public static string ForAi(string question, int max)
    {
        lock (Gate)
        {
            if (All.Count == 0) return "Notlar (dock → Notlar): hiç not yok.";
            string q = question.ToLowerInvariant();
            // Titles is computed once per note here and reused for both the listing and the match.
            var latest = All.OrderByDescending(n => n.Updated).Select(n => (n, t: Titles(n.Html))).ToList();
            var sb = new StringBuilder();
            sb.AppendLine($"Notlar (dock → Notlar): {All.Count} not, en son değişen üstte.");
            // Only the 20 most recently updated notes are listed, each with its subtitle when
            // there is one and its local date.
            foreach (var x in latest.Take(20))
                sb.AppendLine($"- {x.t.Item1}{(x.t.Item2.Length > 0 ? ": " + x.t.Item2 : "")} ({DateTimeOffset.FromUnixTimeSeconds(x.n.Updated).LocalDateTime:yyyy-MM-dd})");
            // Picks the first note, newest first, whose title has a word longer than three letters
            // occurring anywhere in the lower-cased question; for example, the title "Bütçe planı"
            // matches a question containing "bütçe".
            var hit = latest.FirstOrDefault(x => Regex.Split(x.t.Item1.ToLowerInvariant(), @"\W+").Any(w => w.Length > 3 && q.Contains(w)));
            // A default tuple has a null note, so this is false when nothing matched.
            if (hit.n != null)
            {
                // Line-ending tags become newlines before the other tags are stripped and entities
                // decoded, so the text keeps its line breaks.
                string plain = Regex.Replace(hit.n.Html, @"<br\s*/?>|</(div|p|li)>", "\n", RegexOptions.IgnoreCase);
                plain = WebUtility.HtmlDecode(Regex.Replace(plain, @"<[^>]+>", "")).Trim();
                sb.AppendLine($"\"{hit.t.Item1}\" notunun yazısı:\n{(plain.Length > max ? plain[..max] + "…" : plain)}");
            }
            return sb.ToString().TrimEnd();
        }
    }
    /// <summary>Başlık (ilk satır, en çok 60) ve alt yazı (kalan satırlar, en çok 90) — dosya
    ///  etiketleri 📎 ve dosya adıyla gösterilir.</summary>
    static (string title, string sub) Titles(string html)
    {
        // File chips become "📎 name " first, so their names survive the later tag stripping;
        // Singleline lets a span match across lines.
        var lines = Regex.Replace(Regex.Replace(html,
                "<span[^>]*data-file[^>]*>.*?</span>",
                m => "📎 " + Regex.Match(m.Value, "data-name=\"([^\"]*)\"").Groups[1].Value + " ", RegexOptions.Singleline),
                @"<br\s*/?>|</(div|p|li)>", "\n", RegexOptions.IgnoreCase);
        lines = WebUtility.HtmlDecode(Regex.Replace(lines, @"<[^>]+>", ""));
        var ls = lines.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        string t = ls.FirstOrDefault() ?? "";
        string s = string.Join(" ", ls.Skip(1));
        // For example, "<div>Plan</div><div>a &amp; b</div>" gives title "Plan" and subtitle "a &
        // b", and a 70-character first line becomes its first 60 characters plus "…".
        return (t.Length > 60 ? t[..60] + "…" : t, s.Length > 90 ? s[..90] + "…" : s);
    }

    /// <summary>Başlığı toplantıya benzeyen notların kimlikleri.</summary>
    public static List<string> MeetingIds()
    {
        // Only the derived title is tested, not the body.
        lock (Gate) return All.Where(n => MeetStore.LooksLikeMeeting(Titles(n.Html).Item1)).Select(n => n.Id).ToList();
    }
    // ── yazma ──
    public static TextNote New()
    {
        // The id is the first 12 hex characters of a new GUID, and the empty note is saved right
        // away.
        var n = new TextNote { Id = Guid.NewGuid().ToString("N")[..12], Created = Time.Now, Updated = Time.Now };
        lock (Gate) { All.Add(n); Store.Save(File, All); }
        return n;
    }
    /// <summary>Notu kaydeder — script/style/iframe/object/embed, on- öznitelikleri ve javascript:
    ///  linkleri temizlenir.</summary>
    public static void Save(string id, string html)
    {
        lock (Gate)
        {
            var n = All.FirstOrDefault(x => x.Id == id);
            // An unknown id is ignored without an error.
            if (n == null) return;
            n.Html = Clean(html);
            n.Updated = Time.Now;
            // metinden silinen dosyanın kopyasını sil
            var used = Regex.Matches(n.Html, "data-file=\"([a-z0-9]+)\"").Select(m => m.Groups[1].Value).ToHashSet();
            // ToList takes the stale entries first, because removing from Files while enumerating
            // it would throw. A failed file delete is ignored, and the entry is still removed.
            foreach (var f in n.Files.Where(f => !used.Contains(f.Id)).ToList())
            {
                try { if (System.IO.File.Exists(f.Copy)) System.IO.File.Delete(f.Copy); } catch { }
                n.Files.Remove(f);
                Log.Write("notlar", $"nottan çıkarılan dosyanın kopyası silindi: {f.Name}");
            }
            Store.Save(File, All);
        }
    }
    /// <summary>Notu siler — dosya kopyaları da gider.</summary>
    public static void Delete(string id)
    {
        lock (Gate)
        {
            // Returns before touching the disk when no note had this id.
            if (All.RemoveAll(n => n.Id == id) == 0) return;
            Store.Save(File, All);
        }
        // The folder is deleted outside the lock; if that fails, the files stay on disk although
        // the note is already gone.
        try { if (Directory.Exists(Dir(id))) Directory.Delete(Dir(id), true); } catch { }
    }
    /// <summary>Dosyaları notun klasörüne kopyalayıp nota ekler (her biri en çok 200 MB).</summary>
    public static List<NoteFile> Attach(string id, IEnumerable<string> paths)
    {
        var added = new List<NoteFile>();
        foreach (var p in paths.Where(System.IO.File.Exists))
        {
            var src = new FileInfo(p);
            // 200L << 20 is 209,715,200 bytes; a larger file throws and stops the loop.
            if (src.Length > 200L << 20) throw new Exception(L.T($"\"{src.Name}\" çok büyük (en çok 200 MB).", $"\"{src.Name}\" is too large (200 MB max)."));
            var f = new NoteFile { Id = Guid.NewGuid().ToString("N")[..10], Name = src.Name, Original = src.FullName, Size = src.Length };
            Directory.CreateDirectory(Dir(id));
            // Putting the file id in front keeps two attachments with the same name from
            // overwriting each other.
            f.Copy = Path.Combine(Dir(id), f.Id + "-" + src.Name);
            // Copying happens outside the lock, so a long copy does not block other callers.
            System.IO.File.Copy(p, f.Copy, true);
            added.Add(f);
        }
        // Adds every copied entry in one step and saves; an unknown note id throws here.
        lock (Gate)
        {
            (All.FirstOrDefault(x => x.Id == id) ?? throw new Exception(L.T("Not bulunamadı.", "Note not found."))).Files.AddRange(added);
            Store.Save(File, All);
        }
        if (added.Count > 0) Log.Write("notlar", $"{added.Count} dosya nota eklendi");
        return added;
    }
    /// <summary>Dosyanın yolu: önce kaynak (varsa), yoksa kopya.</summary>
    public static string? PathOf(string note, string file, out bool original)
    {
        original = false;
        var f = Get(note)?.Files.FirstOrDefault(x => x.Id == file);
        if (f == null) return null;
        // The source path wins while it still exists, and original tells the caller which path
        // came back; the result is null when neither file exists.
        if (System.IO.File.Exists(f.Original)) { original = true; return f.Original; }
        return System.IO.File.Exists(f.Copy) ? f.Copy : null;
    }
    static string Clean(string html)
    {
        // Removes these elements together with their content, then any leftover opening or closing
        // tag of the same kinds.
        html = Regex.Replace(html, "<(script|style|iframe|object|embed)\\b[^>]*>.*?</\\1\\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        html = Regex.Replace(html, "</?(script|style|iframe|object|embed)\\b[^>]*>", "", RegexOptions.IgnoreCase);
        // Drops on* event attributes that follow whitespace, a slash or a quote.
        html = Regex.Replace(html, "(?<=[\\s/\"'])on[a-z]+\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s>]+)", "", RegexOptions.IgnoreCase);
        // A link's value is read as the browser reads it (entities decoded, control characters
        // and spaces dropped) before its scheme is checked.
        html = Regex.Replace(html, "(?<=[\\s/\"'])(href|src)\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s>]+)", m =>
        {
            // Numeric entities without a closing semicolon get one, so HtmlDecode expands them.
            // For example, href="jav&#x09ascript:x" decodes to a tab, the tab is dropped, the
            // value then starts with javascript:, and the attribute is removed.
            var v = Regex.Replace(m.Groups[2].Value.Trim('"', '\''), "&#(x[0-9a-f]+|[0-9]+);?", "&#$1;", RegexOptions.IgnoreCase);
            return Regex.IsMatch(Regex.Replace(WebUtility.HtmlDecode(v), "[\\x00-\\x20]", ""), "^javascript:", RegexOptions.IgnoreCase) ? "" : m.Value;
        }, RegexOptions.IgnoreCase);
        // Output is capped at 2,000,000 characters.
        return html.Length > 2_000_000 ? html[..2_000_000] : html;
    }
}
