using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>Meeting notes store. Kept separate from regular notes. Saved to toplantilar.json.</summary>
static class MeetStore
{
    const string File = "toplantilar.json";
    static readonly object Gate = new();
    static MeetData? data;

    static MeetData Data
    {
        get
        {
            if (data != null) return data;
            // Whether the file existed is checked before Load, because Load may create it;
            // migration runs only when there was no file at all.
            bool firstRun = !System.IO.File.Exists(Paths.Of(File));
            data = Store.Load<MeetData>(File);
            // Migrate reads and writes through the field already set above, so it must run after
            // the assignment; calling Data from inside it doesn't start a second load.
            if (firstRun) Migrate();          // Meeting notes used to live in regular notes; move them once.
            return data;
        }
    }
    static void Save() => Store.Save(File, Data, false);

    /// <summary>Total number of meeting notes.</summary>
    public static int Count { get { lock (Gate) return Data.Notes.Count; } }

    /// <summary>One record for lists; summary preview only, no transcript lines.</summary>
    public static object List()
    {
        lock (Gate)
        {
            var d = Data;
            return new
            {
                folders = d.Folders.OrderBy(f => f.Name, StringComparer.Create(L.Culture, true))
                    .Select(f => new { id = f.Id, name = f.Name, count = d.Notes.Count(n => n.Folder == f.Id) }).ToList(),
                items = d.Notes.OrderByDescending(n => n.Started).Select(Row).ToList(),
            };
        }
    }
    static object Row(MeetNote n) => new
    {
        id = n.Id, title = n.Title, started = n.Started, minutes = n.Minutes,
        app = n.App, folder = n.Folder, preview = Preview(n), lines = n.Lines.Count,
    };
    /// <summary>List preview — prefer the first bullet line of the summary; if there is none, the first transcript line.</summary>
    static string Preview(MeetNote n)
    {
        var bullet = n.Summary.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith("- ") || x.StartsWith("* "));
        // bullet[2..] drops the "- " or "* " marker. A note with no summary bullets and no
        // transcript lines gets an empty preview.
        var s = bullet != null ? bullet[2..].Trim() : n.Lines.FirstOrDefault()?.Text ?? "";
        return s.Length > 140 ? s[..140] + "…" : s;
    }

    public static MeetNote? Get(string id)
    {
        lock (Gate) return Data.Notes.FirstOrDefault(n => n.Id == id);
    }

    /// <summary>Add whole; <c>Updated</c> is overwritten with the current timestamp.</summary>
    public static MeetNote Add(MeetNote n)
    {
        lock (Gate)
        {
            // Only an empty Id is replaced with a 12-character random one; a given Id is kept, and
            // duplicates aren't checked.
            if (n.Id.Length == 0) n.Id = Guid.NewGuid().ToString("N")[..12];
            n.Updated = Time.Now;
            Data.Notes.Add(n);
            Save();
        }
        return n;
    }

    /// <summary>Applies the change to the note, updates <c>Updated</c>, saves.</summary>
    public static void Update(string id, Action<MeetNote> change)
    {
        lock (Gate)
        {
            var n = Data.Notes.FirstOrDefault(x => x.Id == id) ?? throw new Exception(L.T("Toplantı notu bulunamadı.", "Meeting note not found."));
            change(n);
            n.Updated = Time.Now;
            Save();
        }
    }

    public static void Delete(string id)
    {
        lock (Gate) { if (Data.Notes.RemoveAll(n => n.Id == id) > 0) Save(); }
    }

    // ---- Folders ----

    public static MeetFolder FolderAdd(string name)
    {
        name = CleanName(name);
        if (name.Length == 0) throw new Exception(L.T("Klasör adı boş.", "The folder name is empty."));
        lock (Gate)
        {
            // Adding a name that matches an existing folder after folding returns that folder
            // instead of creating a duplicate.
            var existing = Data.Folders.FirstOrDefault(f => Fold(f.Name) == Fold(name));
            if (existing != null) return existing;
            var f = new MeetFolder { Id = Guid.NewGuid().ToString("N")[..10], Name = name, Created = Time.Now };
            Data.Folders.Add(f);
            Save();
            return f;
        }
    }

    public static void FolderRename(string id, string name)
    {
        name = CleanName(name);
        if (name.Length == 0) throw new Exception(L.T("Klasör adı boş.", "The folder name is empty."));
        lock (Gate)
        {
            // Renaming doesn't check for clashes with other folder names.
            var f = Data.Folders.FirstOrDefault(x => x.Id == id) ?? throw new Exception(L.T("Klasör bulunamadı.", "Folder not found."));
            f.Name = name;
            Save();
        }
    }

    /// <summary>Deleting a folder doesn't delete the notes; they go back to the top level.</summary>
    public static void FolderDelete(string id)
    {
        lock (Gate)
        {
            if (Data.Folders.RemoveAll(f => f.Id == id) == 0) return;
            // Notes keep no stale folder id; they move back to the top level.
            foreach (var n in Data.Notes.Where(n => n.Folder == id)) n.Folder = "";
            Save();
        }
    }

    public static List<MeetFolder> Folders()
    {
        lock (Gate) return [.. Data.Folders];
    }

    /// <summary>Folder by name (case and diacritics insensitive).</summary>
    public static MeetFolder? FolderByName(string name)
    {
        var w = Fold(CleanName(name));
        lock (Gate) return Data.Folders.FirstOrDefault(f => Fold(f.Name) == w);
    }

    static string CleanName(string? s)
    {
        s = Regex.Replace(s ?? "", @"[\r\n\t]+", " ").Trim().Trim('"', '\'', '“', '”', '«', '»', '「', '」', '.', '*', '#');
        // Names are cut to 40 characters after cleaning, then trimmed again in case the cut ends
        // in a space.
        return s.Length <= 40 ? s : s[..40].Trim();
    }

    /// <summary>Lowercase + Turkish 'ı' + diacritics removed. The same normalization for folder names and search words;
    /// "oyun toplantısı", "OYUN TOPLANTISI" and "oyun toplantisi" are all the same name.</summary>
    public static string Fold(string s)
    {
        // The tr-TR lowercase turns 'I' into 'ı'; it is then mapped to 'i' below, so dotted and
        // dotless forms compare equal. FormD splits accented letters so the marks can be dropped.
        var decomposed = s.ToLower(CultureInfo.GetCultureInfo("tr-TR")).Normalize(NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c == 'ı' ? 'i' : c);
        return sb.ToString();
    }
    static List<string> Words(string q) =>
        Regex.Split(Fold(q), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).Distinct().ToList();

    /// <summary>Returns matching meeting notes. Words are tested independently (both diacritic-free and case-insensitive), so typing "Proje Fikri" or "oyun toplantısı" works — actual words in the transcript vary.</summary>
    /// <returns>Meeting id, title, date, minutes, app, folder, preview + the best matching line and its position (seconds).</returns>
    public static List<object> Search(string q, int max = 60)
    {
        var words = Words(q);
        if (words.Count == 0) return [];
        var list = new List<object>();
        lock (Gate)
        {
            var folders = Data.Folders.ToDictionary(f => f.Id, f => f.Name);
            foreach (var n in Data.Notes.OrderByDescending(n => n.Started))
            {
                var haystack = Fold($"{n.Title}\n{n.App}\n{folders.GetValueOrDefault(n.Folder, "")}\n{n.Summary}\n{string.Join("\n", n.Lines.Select(l => l.Text))}");
                // Every query word must appear somewhere in the folded text. This is a substring
                // test, so "top" matches "toplanti".
                if (!words.All(haystack.Contains)) continue;
                var (line, at) = BestLine(n, words);
                list.Add(new { id = n.Id, title = n.Title, started = n.Started, minutes = n.Minutes, app = n.App,
                    folder = n.Folder, preview = Preview(n), lines = n.Lines.Count, match = line, at });
                // Notes are visited newest first, so the cap keeps the most recent matches.
                if (list.Count >= max) break;
            }
        }
        return list;
    }

    /// <summary>The line in the transcript with the most query words (and its position). If there is no match there, the line in the summary, then a line without a position.</summary>
    static (string text, double at) BestLine(MeetNote n, List<string> words)
    {
        var best = ("", -1.0);
        var bestScore = 0;
        foreach (var l in n.Lines)
        {
            var f = Fold(l.Text);
            var score = words.Count(f.Contains);
            // Only a strictly higher score replaces the best line, so the earliest line wins ties.
            if (score > bestScore) { bestScore = score; best = (Snip(l.Text, f, words), l.At); }
        }
        if (bestScore > 0) return best;
        // Summary lines get no position (-1) because they aren't tied to a moment in the
        // recording.
        foreach (var x in n.Summary.Split('\n').Select(x => x.Trim().TrimStart('#', '-', '*', ' ')))
        {
            var f = Fold(x);
            var score = words.Count(f.Contains);
            if (score > bestScore) { bestScore = score; best = (Snip(x, f, words), -1); }
        }
        return best;
    }

    /// <summary>If the line is long, the part around the first query word.</summary>
    static string Snip(string text, string folded, List<string> words)
    {
        if (text.Length <= 170) return text;
        var i = words.Select(w => folded.IndexOf(w, StringComparison.Ordinal)).Where(x => x >= 0).DefaultIfEmpty(0).Min();
        // The window starts 60 characters before the first match and is clamped so a 160-character
        // window stays inside the text. Positions come from the folded text and are applied to the
        // original; this assumes folding kept the length.
        var start = Math.Clamp(i - 60, 0, Math.Max(0, text.Length - 160));
        var len = Math.Min(160, text.Length - start);
        return (start > 0 ? "…" : "") + text[start..(start + len)].Trim() + (start + len < text.Length ? "…" : "");
    }

    /// <summary>Seconds to hour:minute:second for the display next to the transcript lines.</summary>
    public static string Stamp(double sec)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, sec));
        // Hours are shown only from one hour up. TimeSpan format strings need the colons escaped.
        return t.ToString(sec >= 3600 ? @"h\:mm\:ss" : @"mm\:ss");
    }

    /// <summary>Meeting date/time in the display language.</summary>
    public static string DateOf(MeetNote n) =>
        DateTimeOffset.FromUnixTimeSeconds(n.Started).ToLocalTime().ToString("d MMMM yyyy HH:mm", L.Culture);

    /// <summary>Transcript as "[m:ss] text" lines, within the character budget: first the lines matching the question with a bit of context, otherwise the beginning and end.</summary>
    public static string Transcript(MeetNote n, string question, int budget)
    {
        var full = string.Join("\n", n.Lines.Select(l => $"[{Stamp(l.At)}] {l.Text}"));
        if (full.Length <= budget) return full;

        // Words shorter than three characters are ignored so that short fragments don't count as
        // hits.
        var words = Words(question).Where(w => w.Length >= 3).ToList();
        var hits = n.Lines.Select((l, i) => (i, score: words.Count(Fold(l.Text).Contains))).Where(x => x.score > 0)
            .OrderByDescending(x => x.score).ThenBy(x => x.i).ToList();
        var picked = new SortedSet<int>();
        var cost = 0;
        var fits = true;
        foreach (var (i, _) in hits)
            for (var k = Math.Max(0, i - 2); fits && k <= Math.Min(n.Lines.Count - 1, i + 2); k++) fits = Try(k);
        // After the matched lines and their neighbours, lines are added alternately from the start
        // and the end until one no longer fits; once any line fails to fit, nothing more is added,
        // even shorter lines.
        for (int lo = 0, hi = n.Lines.Count - 1; fits && lo <= hi; lo++, hi--) foreach (var k in lo == hi ? new[] { lo } : new[] { lo, hi }) if (fits) fits = Try(k);
        // Each picked line costs its text length plus 12, which roughly covers the "[mm:ss] "
        // stamp and newline; lines already picked cost nothing, so overlapping context windows are
        // counted once.
        bool Try(int k) { if (picked.Contains(k)) return true; var c = n.Lines[k].Text.Length + 12; if (cost + c > budget) return false; picked.Add(k); cost += c; return true; }

        var sb = new System.Text.StringBuilder();
        var prev = -1;
        // The SortedSet yields indices in transcript order, so the excerpt reads chronologically
        // whatever order the lines were picked in.
        foreach (var i in picked)
        {
            // An ellipsis line marks every gap between non-adjacent picked lines.
            if (prev >= 0 && i != prev + 1) sb.AppendLine("…");
            sb.AppendLine($"[{Stamp(n.Lines[i].At)}] {n.Lines[i].Text}");
            prev = i;
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Recent meetings and transcript excerpts to attach to the content asked of Welvavel AI. Each note's ID, date and title are at the top so Welvavel can recognize and insert a "link" if the user wants to open a note. Empty if there are no meetings.</summary>
    public static string ContextForAi(string question, int budget)
    {
        List<MeetNote> all;
        Dictionary<string, string> folders;
        lock (Gate)
        {
            if (Data.Notes.Count == 0) return "";
            all = Data.Notes.OrderByDescending(n => n.Started).ToList();
            folders = Data.Folders.ToDictionary(f => f.Id, f => f.Name);
        }
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("[Toplantı notları: kullanıcının Welvavel ile kaydettiği toplantılar (Welvavel → Toplantı notları → Notlar). Kullanıcı bunlardan birini açmanı ya da göstermeni isterse " +
                       "cevabının en sonuna ayrı satırda [[toplanti|kimlik]] yaz; Welvavel o notu açar.]");
        // The header lists only the 20 most recent notes, but all notes are scored below.
        foreach (var n in all.Take(20))
            sb.AppendLine($"- kimlik {n.Id} · {DateOf(n)} · {n.Minutes} dk{(n.Title.Length > 0 ? " · " + n.Title : "")}{(folders.TryGetValue(n.Folder, out var fn) ? " · klasör: " + fn : "")}{(n.App.Length > 0 ? " · " + n.App : "")}");
        var stop = new HashSet<string> { "toplanti", "toplantida", "toplantisi", "toplantilar", "toplantilarda", "toplantinin", "meeting", "meetings", "notlari", "notes",
            "kayit", "konustuk", "konusmustuk", "neydi", "hangi", "nedir", "what", "which", "when", "about" };
        // Only words of four or more characters that aren't in the stop list are used, so generic
        // words like "meeting" don't make every note score.
        var words = Words(question).Where(w => w.Length >= 4 && !stop.Contains(w)).ToList();
        var scored = all.Select(n => (n, s: words.Count(w => Fold($"{n.Title}\n{folders.GetValueOrDefault(n.Folder, "")}\n{n.Summary}\n{string.Join("\n", n.Lines.Select(l => l.Text))}").Contains(w))))
            .Where(x => x.s > 0).OrderByDescending(x => x.s).ThenByDescending(x => x.n.Started).Select(x => x.n).Take(3).ToList();
        if (scored.Count == 0) scored.Add(all[0]);              // If the question doesn't match anything, give the most recent one.

        var left = budget - sb.Length;
        foreach (var n in scored)
        {
            // Under 600 characters left, no further note is added, not even its header.
            if (left < 600) break;
            var part = new System.Text.StringBuilder();
            part.AppendLine().AppendLine($"[Toplantı {n.Id} · {DateOf(n)}{(n.Title.Length > 0 ? " · " + n.Title : "")}]");
            if (n.Summary.Length > 0) part.AppendLine(n.Summary.Length > 2500 ? n.Summary[..2500] + "…" : n.Summary);
            // Each note gets at most an even share of what was left when it started; a later note
            // can get more if an earlier one used less. Example: left 6000 with 3 notes gives at
            // most 2000, and never more than what remains after the header, summary and 200
            // characters of slack.
            var t = Math.Min(left / scored.Count, left - part.Length - 200);
            // The transcript section is only added when more than 400 characters are available for
            // it.
            if (t > 400 && n.Lines.Count > 0) part.AppendLine("Döküm (soruyla ilgili kısımlar):").AppendLine(Transcript(n, question, t));
            sb.Append(part);
            left -= part.Length;
        }
        return sb.ToString();
    }

    /// <summary>Moves meeting notes from regular notes one time.</summary>
    static void Migrate()
    {
        try
        {
            var moved = 0;
            foreach (var id in NoteStore.MeetingIds())
            {
                var note = NoteStore.Get(id);
                if (note == null) continue;
                var m = Parse(note);
                if (m == null) continue;
                // Adding to the new store comes before deleting from regular notes. If saving then
                // fails, the catch only logs the error, and the moved notes stay in memory only.
                Data.Notes.Add(m);
                NoteStore.Delete(id);
                moved++;
            }
            // Saves even when nothing moved, so the file exists and migration doesn't run again on
            // the next start.
            Save();
            if (moved > 0) Log.Write("toplantı notları", $"{moved} eski toplantı notu Notlar'dan taşındı");
        }
        catch (Exception ex) { Log.Write("toplantı notları", "eski notlar taşınamadı: " + ex.Message); }
    }

    /// <summary>First line of meeting notes in the old note format.</summary>
    static readonly string[] TitlePrefixes = ["Toplantı notları · ", "Meeting notes · "];
    public static bool LooksLikeMeeting(string firstLine) => TitlePrefixes.Any(p => firstLine.StartsWith(p, StringComparison.Ordinal));

    /// <summary>File in the old TextNote format (title / summary / separator / timestamped transcript) to MeetNote. Same markers in both languages.</summary>
    static MeetNote? Parse(TextNote note)
    {
        var rows = Regex.Split(note.Html, @"</div>|<br\s*/?>|</p>", RegexOptions.IgnoreCase)
            .Select(s => (bold: Regex.IsMatch(s, @"<(b|strong)\b", RegexOptions.IgnoreCase), text: WebUtility.HtmlDecode(Regex.Replace(s, @"<[^>]+>", "")).Trim()))
            .Where(r => r.text.Length > 0).ToList();
        if (rows.Count < 2 || !LooksLikeMeeting(rows[0].text)) return null;
        // The separator must be a bold row whose whole text is "Döküm" or "Transcript"; without
        // one the note isn't treated as a meeting.
        var sep = rows.FindIndex(r => r.bold && r.text is "Döküm" or "Transcript");
        if (sep < 0) return null;
        var result = new MeetNote { Id = Guid.NewGuid().ToString("N")[..12], Started = note.Created, Updated = Time.Now };
        var head = Regex.Match(rows[0].text, @"\(([^()]+)\)\s*$");
        if (head.Success) result.App = head.Groups[1].Value;
        var sum = new System.Text.StringBuilder();
        // Rows between the title and the separator form the summary. Bold rows become "## "
        // headings, and parenthesized rows are dropped.
        foreach (var r in rows.Skip(1).Take(sep - 1))
        {
            var m = Regex.Match(r.text, @"^(Süre|Length): (\d+)");
            if (m.Success) { result.Minutes = int.Parse(m.Groups[2].Value); continue; }
            if (r.text.StartsWith('(') && r.text.EndsWith(')')) continue;
            sum.Append(r.bold ? "## " + r.text : r.text).Append('\n');
        }
        result.Summary = sum.ToString().Trim();
        result.Todos = TodosOf(result.Summary);
        foreach (var r in rows.Skip(sep + 1))
        {
            // Accepts both [m:ss] and [h:mm:ss]. Example: "[1:02:05]" gives 3600 + 2*60 + 5 = 3725
            // seconds.
            var m = Regex.Match(r.text, @"^\[(?:(\d+):)?(\d+):(\d\d)\]\s*(.*)$");
            if (m.Success)
                result.Lines.Add(new MeetLine {
                    At = (m.Groups[1].Success ? int.Parse(m.Groups[1].Value) * 3600 : 0) + (double)(int.Parse(m.Groups[2].Value) * 60 + int.Parse(m.Groups[3].Value)),
                    Text = m.Groups[4].Value.Trim() });
            else if (result.Lines.Count > 0) result.Lines[^1].Text += " " + r.text;
        }
        // If no length was recorded, it is taken from the last line's position, rounded up, with
        // at least 1. Example: 125 seconds gives 3 minutes.
        if (result.Minutes == 0) result.Minutes = Math.Max(1, (int)Math.Ceiling((result.Lines.LastOrDefault()?.At ?? 0) / 60));
        return result;
    }

    /// <summary>Bullet lines under the last heading of the summary are the tasks. A summary with fewer than three sections gets no list.</summary>
    public static List<string> TodosOf(string summary)
    {
        // Splits on "##" at the start of a line. The first item is usually the text before the
        // first heading, so fewer than three items means there is no real task section.
        var sections = Regex.Split(summary, @"^##\s*", RegexOptions.Multiline).Where(x => x.Trim().Length > 0).ToList();
        if (sections.Count < 3) return new();
        return sections[^1].Split('\n').Skip(1).Select(x => x.Trim())
            .Where(x => x.StartsWith("- ") || x.StartsWith("* ")).Select(x => x[2..].Trim())
            .Where(x => x.Length > 6).Take(12).ToList();
    }
}
