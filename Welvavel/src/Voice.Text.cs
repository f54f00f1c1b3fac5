using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>Tanınan metnin kuralları: altyazı birimleri, boşluksuz yazılar, döngüye girmiş döküm, uyandırma sözü.</summary>
sealed partial class Voice
{
    /// <summary>Altyazının bir kelimesi: Seg motorun söz grubu (segment), Space önünde boşluk var mı.</summary>
    public sealed record CapWord(string Text, int Seg, bool Space);

    /// <summary>Kelimeleri boşluksuz yazılan yazılar: Çince, Japonca (kana), Tayca, Laoca, Kmerce, Birmanca.</summary>
    public static bool IsUnspaced(char c) =>
        c is >= '\u3040' and <= '\u30FF'      // hiragana, katakana
          or >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF'
          or >= '\u0E00' and <= '\u0EFF'      // Tayca, Laoca
          or >= '\u1780' and <= '\u17FF'      // Kmerce
          or >= '\u1000' and <= '\u109F';     // Birmanca

    /// <summary>
    /// Metni altyazı birimlerine böler: boşlukla ayrılan her kelime bir birim (önünde boşluk), boşluksuz
    /// yazılarda her harf bir birim (önünde boşluk yok); noktalama önündeki birime yapışır.
    /// </summary>
    public static IEnumerable<(string, bool)> CapUnits(string text)
    {
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var unit = new StringBuilder();
            var space = true;
            var unitUnspaced = false;
            foreach (var c in word)
            {
                var u = IsUnspaced(c);
                // Boşluksuz harf kendi birimini açar; ondan sonra gelen harf de (noktalama yapışır)
                if (unit.Length > 0 && (u || (unitUnspaced && char.IsLetterOrDigit(c))))
                {
                    yield return (unit.ToString(), space);
                    unit.Clear(); space = false;
                }
                if (unit.Length == 0) unitUnspaced = u;
                unit.Append(c);
            }
            if (unit.Length > 0) yield return (unit.ToString(), space);
        }
    }

    /// <summary>Döngüye girmiş metin mi? Whisper'ın (ya da bir modelin) aynı sözü art arda yinelediği çıktı:
    /// bir söz öbeği en az 12 kelime boyunca yineleniyor, tek kelime 6 kez art arda geliyor ya da uzun
    /// metin çok az farklı kelimeden oluşuyor.</summary>
    public static bool Degenerate(string text)
    {
        var w = new List<string>();
        foreach (Match m in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+"))
            if (m.Value.Any(IsUnspaced)) w.AddRange(m.Value.Select(c => c.ToString()));
            else w.Add(m.Value);
        for (var n = 1; n <= 8; n++)
            for (var i = 0; i + 2 * n <= w.Count; i++)
            {
                var r = 1;
                while (i + (r + 1) * n <= w.Count && Same(w, i, i + r * n, n)) r++;
                if (n == 1 ? r >= 6 : r >= 3 && r * n >= 12) return true;
            }
        return w.Count >= 60 && w.Distinct().Count() < w.Count * 0.15;
    }

    static bool Same(List<string> w, int a, int b, int n)
    {
        for (var k = 0; k < n; k++) if (w[a + k] != w[b + k]) return false;
        return true;
    }

    /// <summary>Aramada ve öğrenilen söylenişlerde kullanılan biçim: küçük harf, aksansız, yalnız harf ve rakam kelimeleri.</summary>
    internal static string Fold(string s)
    {
        var d = s.Replace('ı', 'i').Replace('İ', 'i').ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in d)
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(' ');
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Uyandırma sözünü ("Hey Welvavel", ya da yalnız "Welvavel") metnin ilk dört kelimesinde arar; bulursa
    /// ondan sonrasını (komut, boş olabilir), bulamazsa null döner. Ad tanımada türlü yazılır ("Well Vavel",
    /// "Velvabel"…): harfleri yakın bir-üç kelime de sayılır (hassasiyet 0/1/2 → 1/2/3 harf farkı);
    /// kalibrasyonda öğrenilen söylenişler olduğu gibi eşleşir.
    /// </summary>
    internal static string? AfterWake(string text, IEnumerable<string> learned, int sensitivity)
    {
        var words = Regex.Matches(text, @"[\p{L}\p{N}'’]+").Cast<Match>().ToList();
        var folded = words.Select(m => Fold(m.Value).Replace(" ", "")).ToList();
        var known = learned.Select(l => Fold(l).Split(' ')).Where(l => l[0].Length > 0).ToList();
        var allowed = Math.Clamp(sensitivity, 0, 2) + 1;
        for (var p = 0; p < Math.Min(4, words.Count); p++)
        {
            var end = -1;
            foreach (var l in known)
                if (p + l.Length <= words.Count && l.Select((x, k) => x == folded[p + k]).All(b => b)) end = Math.Max(end, p + l.Length);
            for (var k = 1; k <= 3 && p + k <= words.Count; k++)
                if (Distance(string.Concat(folded.Skip(p).Take(k)), "welvavel") <= allowed) end = Math.Max(end, p + k);
            if (end < 0) continue;
            var last = words[end - 1];
            return text[(last.Index + last.Length)..].TrimStart(' ', ',', '.', '!', '?', ':', ';', '-', '…').Trim();
        }
        return null;
    }

    /// <summary>Levenshtein uzaklığı.</summary>
    static int Distance(string a, string b)
    {
        var d = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) d[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            var prev = d[0]; d[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cur = d[j];
                d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1));
                prev = cur;
            }
        }
        return d[b.Length];
    }

    /// <summary>Whisper'ın dil adı ("english") → dil kodu ("en"); bilinmeyen → boş.</summary>
    static string LangCode(string name) => name.Length == 2 ? name : name.ToLowerInvariant() switch
    {
        "english" => "en", "turkish" => "tr", "german" => "de", "french" => "fr", "spanish" => "es",
        "portuguese" => "pt", "dutch" => "nl", "russian" => "ru", "japanese" => "ja", "korean" => "ko",
        "chinese" => "zh", "italian" => "it", "polish" => "pl", "arabic" => "ar", "ukrainian" => "uk",
        "swedish" => "sv", "hindi" => "hi", "indonesian" => "id", _ => "",
    };
}
