using System.Text.RegularExpressions;

namespace Welvavel;

// Rutinler: bir sözle başlatılan adım listeleri. Yalnız rutin tanımları
// (ad, sözler, adımlar) rutinler.json'a kaydedilir.
internal sealed class Routine
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Phrases { get; set; } = new(); // hepsi de eşleşir (norm eşit)
    public List<RoutineStep> Steps { get; set; } = new();
    public long Updated { get; set; }
    public long LastRun { get; set; } // son çalıştırma zamanı
}

internal sealed class RoutineStep
{
    public string Type { get; set; } = "command"; // Routines.Types
    public string Text { get; set; } = ""; // komut/say/ask metni
    public string Arg { get; set; } = ""; // open: site anahtarı
    public int Num { get; set; } // wait sn, timer dk, focus dk, volume %
}

internal static class Routines
{
    const string File = "rutinler.json";
    public static readonly string[] Types = { "open", "music", "volume", "dnd", "focus", "timer", "wait", "say", "ask", "command" };
    const int MaxSteps = 30, MaxPhrases = 8;
    static readonly object Gate = new();
    static List<Routine>? all;

    /// <summary>
    /// Loaded lazily on first access; entries with an empty Id are dropped. Every caller reaches
    /// this inside the lock.
    /// </summary>
    static List<Routine> All =>
        all ??= Store.Load<List<Routine>>(File)!.Where(r => r.Id.Length > 0).ToList();

    /// ev arayüzüne ad sırası
    public static object Snapshot()
    {
        lock (Gate) return All.OrderBy(r => r.Name, StringComparer.Create(L.Culture, true)).ToList();
    }

    public static Routine? Get(string id)
    {
        lock (Gate) return All.FirstOrDefault(r => r.Id == id);
    }

    /// herhangi bir rutin hiç çalıştırılmış mı
    public static bool AnyRun
    {
        get { lock (Gate) return All.Any(r => r.LastRun > 0); }
    }

    /// ev arayüzünden oluştur/düzenle
    public static object Save(System.Text.Json.JsonElement a)
    {
        var r = System.Text.Json.JsonSerializer.Deserialize<Routine>(a.GetRawText(), Json.Options) ?? new Routine();
        var name = Clip(r.Name, 40);
        // Phrases are clipped to 60 characters, dropped when they normalize to empty, deduplicated
        // case-insensitively, and capped at eight.
        var phrases = r.Phrases.Select(p => Clip(p, 60)).Where(p => Norm(p).Length > 0)
                               .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxPhrases).ToList();
        // Unknown step types are dropped before the 30-step cap. Num is clamped to seconds 1–600
        // for wait, minutes 1–240 for focus, minutes 1–1440 for timer, and zeroed for every other
        // type.
        var steps = r.Steps.Where(s => Types.Contains(s.Type)).Take(MaxSteps).Select(s => new RoutineStep
        {
            Type = s.Type, Text = Clip(s.Text, 400), Arg = Clip(s.Arg, 20),
            Num = s.Type switch { "wait" => Math.Clamp(s.Num, 1, 600), "focus" => Math.Clamp(s.Num, 1, 240),
                                  "timer" => Math.Clamp(s.Num, 1, 1440), _ => 0 }
        }).ToList();
        if (steps.Count == 0) throw new InvalidOperationException(L.T("En az bir adım ekle.", "Add at least one step."));
        // With no name, the first phrase is used with its first letter capitalized in the UI
        // culture, so "good morning" becomes "Good morning".
        if (name.Length == 0) name = phrases.FirstOrDefault() is { } p0
            ? char.ToUpper(p0[0], L.Culture) + p0[1..] : L.T("Rutin", "Routine");
        lock (Gate)
        {
            // aynı söz iki rutinde olmasın — diğer rutinlerden sökülür
            var taken = phrases.Select(Norm).ToHashSet();
            foreach (var o in All.Where(o => o.Id != r.Id))
                o.Phrases.RemoveAll(x => taken.Contains(Norm(x)));
            // An empty or unknown Id creates a new routine with a 10-character id taken from a new
            // GUID.
            var existing = All.FirstOrDefault(x => x.Id == r.Id && r.Id.Length > 0);
            if (existing == null) { existing = new Routine { Id = Guid.NewGuid().ToString("N")[..10] }; All.Add(existing); }
            existing.Name = name; existing.Phrases = phrases; existing.Steps = steps; existing.Updated = Time.Now;
            Store.Save(File, All);
        }
        return Snapshot();
    }

    public static object Delete(string id)
    {
        lock (Gate) { All.RemoveAll(r => r.Id == id); Store.Save(File, All); }
        return Snapshot();
    }

    public static void Ran(string id)
    {
        lock (Gate) { var r = All.FirstOrDefault(r => r.Id == id); if (r != null) { r.LastRun = Time.Now; Store.Save(File, All); } }
    }

    /// Cümleye uyan rutini bulur: önce sözlerden biri tam eşleşmeli,
    /// yoksa rutinin adı ("... rutinini çalıştır", "run the ... routine"
    /// kalıpları ayıklanarak) eşleşir.
    public static Routine? Find(string text)
    {
        var t = Norm(text);
        if (t.Length == 0) return null;
        // Leading "welvavel" or "hey welvavel" and a trailing please are removed, so "hey welvavel morning
        // please" becomes "morning".
        t = Regex.Replace(t, "^(hey )?welvavel\\s+", "");
        t = Regex.Replace(t, "\\s+(lutfen|please)$", "");
        // bare also removes run/start wording, so "run the morning routine" and "sabah rutinini
        // calistir" become "morning" and "sabah".
        var bare = Regex.Replace(t, "^(run|start|play|begin)\\s+(the\\s+)?|\\s+(routine|rutini|rutinini|rutinine)(\\s+(calistir|baslat|ac|basla|run|start))?$", "").Trim();
        lock (Gate)
            return All.FirstOrDefault(r => r.Phrases.Any(p => Norm(p) == t))
                ?? All.FirstOrDefault(r => { var n = Norm(r.Name); return n != null && n.Length > 0 && (n == t || n == bare || Regex.Replace(n, "\\s+(routine|rutini|rutin)$", "") == bare); });
    }

    // İ/I/ı → i, küçük harf, aksanlar silinir, harf/rakam dışı her şey
    // boşluk olur, boşluklar tekilleşir.
    public static string Norm(string s) => s
        .Replace('İ', 'i').Replace('I', 'i').Replace('ı', 'i')
        .ToLowerInvariant()
        .Normalize(System.Text.NormalizationForm.FormD)
        .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
        .Select(c => char.IsLetterOrDigit(c) ? c : ' ').Aggregate("", (s2, c) => s2 + c) is var nn
        ? Regex.Replace(nn, "\\s+", " ").Trim() : "";

    static string Clip(string s, int max)
    {
        // Null becomes empty; whitespace runs collapse to single spaces before the length cut is
        // applied.
        s = Regex.Replace(s ?? "", "\\s+", " ").Trim();
        return s.Length <= max ? s : s[..max];
    }
}
