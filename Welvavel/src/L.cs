/*
 * Translates desktop UI text and guesses which language a piece of text is in. T and N pick
 * Turkish or English directly and send every other language through X, which looks the English
 * text up in a per-language pack read once from ui/lang and kept in memory. A pack maps English
 * text either by name ("exact") or by position against the shared key list read from the first
 * line of ui/js/i18n.js ("vals"), and also carries regex rules that are tried when no exact entry
 * exists. Detect is separate: it scores text by script, special letters and common words.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>
/// Masaüstü arayüz dili. İki KATMAN:
///  1) Tam metin sözlüğü — anahtar İngilizce metnin kendisi.
///  2) Tam eşleşme yoksa dil paketindeki regex kuralları.
/// Bulunamazsa metin aynen döner.
/// </summary>
internal static class L
{
    /// <summary>
    /// Every code the UI accepts; a stored language outside this list is ignored, and both Code and
    /// Spoken fall back.
    /// </summary>
    public static readonly string[] Codes = { "tr", "en", "de", "fr", "es", "pt", "nl", "ru", "ja", "ko", "zh" };
    // Sistem dili desteklenmiyorsa İngilizce.
    private static readonly string SystemCode =
        Codes.Contains(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : "en";
    /// <summary>
    /// Read on each access, so a change to the saved Language setting applies to the next string
    /// without a restart.
    /// </summary>
    public static string Code => Codes.Contains(SettingsStore.Current.Language) ? SettingsStore.Current.Language : SystemCode;
    /// <summary>
    /// True for every code except "tr", so German or Japanese also count as En.
    /// </summary>
    public static bool En => Code != "tr";

    /// <summary>Sabit metin: tr = Türkçe, en = İngilizce, diğerleri = İngilizceden çeviri.</summary>
    public static string T(string tr, string en) => Code switch { "tr" => tr, "en" => en, _ => X(en) };

    /// <summary>Konuşma dili; ayarlı değilse arayüz dili.</summary>
    public static string Spoken => Codes.Contains(SettingsStore.Current.SpokenLanguage) ? SettingsStore.Current.SpokenLanguage : Code;

    /// <summary>
    /// Like T, but keyed by the spoken language, so X gets the spoken code and uses that language's
    /// pack rather than the UI language's pack.
    /// </summary>
    public static string N(string tr, string en) => Spoken switch { "tr" => tr, "en" => en, _ => X(en, Spoken) };

    /// <summary>Arayüz dilinin kültürü.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Code switch
    {
        "tr" => "tr-TR",
        "en" => "en-US",
        "de" => "de-DE",
        "fr" => "fr-FR",
        "es" => "es-ES",
        "pt" => "pt-BR",
        "nl" => "nl-NL",
        "ru" => "ru-RU",
        "ja" => "ja-JP",
        "ko" => "ko-KR",
        "zh" => "zh-CN",
        _ => "en-US",
    });

    /// <summary>
    /// Exact maps English text to a translation; Rx holds pattern/replacement pairs in pack order.
    /// </summary>
    private sealed record LangPack(Dictionary<string, string> Exact, List<(Regex Rx, string Repl)> Rx);
    /// <summary>
    /// Cached key list; it is only set when the header line parses.
    /// </summary>
    private static string[]? keys;
    /// Ortak anahtar listesi (i18n.js ilk satırındaki LANG_KEYS).
    private static string[]? Keys()
    {
        // A failed or non-matching read leaves keys null, so a later call tries the file again.
        if (keys != null) return keys;
        try
        {
            using var sr = new StreamReader(Path.Combine(AppContext.BaseDirectory, "ui", "js", "i18n.js"));
            var head = sr.ReadLine() ?? "";
            // The rest of the line is parsed as a JSON string array after trailing ';', spaces and
            // '\r' are trimmed.
            if (head.StartsWith("window.LANG_KEYS = "))
                keys = JsonSerializer.Deserialize<string[]>(head["window.LANG_KEYS = ".Length..].TrimEnd(';', ' ', '\r'));
        }
        catch (Exception ex) { Log.Write("dil", "ortak anahtarlar okunamadı: " + ex.Message); }
        return keys;
    }

    /// <summary>
    /// One entry per code, including null for packs that are missing or unreadable.
    /// </summary>
    private static readonly Dictionary<string, LangPack?> packs = new();
    /// <summary>Ortak (exact) + link (rx) sözlükleri okur; bozuksa null.</summary>
    private static LangPack? Pack(string code)
    {
        // Locking the whole load means two threads asking for the same code never read the file
        // twice.
        lock (packs)
        {
            if (packs.TryGetValue(code, out var p)) return p;
            LangPack? pack = null;
            try
            {
                var f = Path.Combine(AppContext.BaseDirectory, "ui", "lang", code + ".js");
                if (File.Exists(f))
                {
                    var src = File.ReadAllText(f);
                    int first = src.IndexOf('{');
                    // Slicing from the first '{' to the last '}' drops the script text around the
                    // object, leaving plain JSON.
                    using var doc = JsonDocument.Parse(src[first..(src.LastIndexOf('}') + 1)]);
                    var exact = new Dictionary<string, string>();
                    // SIKIŞTIRILMIŞ paket dizin-sırası değerlerle:
                    if (doc.RootElement.TryGetProperty("exact", out var ex))
                    { foreach (var i in ex.EnumerateObject()) exact[i.Name] = i.Value.GetString() ?? ""; }
                    else if (doc.RootElement.TryGetProperty("vals", out var vals) && Keys() is { } k)
                    { int i = 0; foreach (var v in vals.EnumerateArray()) { if (v.ValueKind == JsonValueKind.String && i < k.Length) exact[k[i]] = v.GetString()!; i++; } }
                    var rx = new List<(Regex, string)>();
                    // A pack without an "rx" array throws here, and the catch leaves the pack
                    // null.
                    foreach (var r in doc.RootElement.GetProperty("rx").EnumerateArray())
                        rx.Add((new Regex(r[0].GetString()!, RegexOptions.CultureInvariant), r[1].GetString()!));
                    pack = new LangPack(exact, rx);
                }
            }
            catch (Exception ex) { Log.Write("dil", code + " paketi okunamadı: " + ex.Message); }
            // Caching null too means a missing or broken pack is not read again on each call.
            return packs[code] = pack; // null de önbelleğe (tekrar okumasın)
        }
    }

    /// <summary>
    /// Metni aktif dile çevirir: ortak tam metinler → regex kuralları;
    /// bulunamazsa metin aynen döner.
    /// </summary>
    public static string X(string en, string? code = null)
    {
        code ??= Code;
        // "tr" returns the input unchanged as well; Turkish text comes from the tr argument of T
        // and N, not from a pack.
        if (code is "en" or "tr" || string.IsNullOrEmpty(en)) return en;
        var p = Pack(code);
        // Without a pack the English text is shown, never an empty string.
        if (p is null) return en; // paket okunamadı — İngilizce bırak
        if (p.Exact.TryGetValue(en, out var ex)) return ex;
        // Only the first matching rule is applied, so pack order decides between overlapping
        // patterns; Replace then rewrites every match of that rule.
        foreach (var (rx, repl) in p.Rx)
            if (rx.IsMatch(en)) return rx.Replace(en, repl);
        return en;
    }

    /// <summary>Metnin dilini sezgiyle algılar: yazı sistemi (Japonca, Korece,
    /// Çince, Kiril) kesin; yoksa özel harfler ve günlük sözcükler puanlanır.
    /// Puan yoksa ya da ilk iki dil berabereyse null.</summary>
    public static string? Detect(string text)
    {
        // One-character or whitespace-only input gives no guess.
        if (text.Trim().Length < 2) return null;
        // Yazı sistemi dil için kesindir.
        if (Regex.IsMatch(text, @"[\u3040-\u30ff]")) return "ja";
        // Checks run in order and return at once, so Japanese kana outranks Hangul, then CJK
        // ideographs, then Cyrillic.
        if (Regex.IsMatch(text, @"[\uac00-\ud7af]")) return "ko";
        if (Regex.IsMatch(text, @"[\u4e00-\u9fff]")) return "zh";
        if (Regex.IsMatch(text, @"[\u0400-\u04ff]")) return "ru";
        // From here the result is a score; a letter class adds its weight once, however many times
        // it occurs.
        var score = new Dictionary<string, int>();
        void Add(string l, int n) => score[l] = score.GetValueOrDefault(l) + n;
        if (Regex.IsMatch(text, "[ğışİĞŞı]")) Add("tr", 3);
        if (Regex.IsMatch(text, @"[äßÄ]")) Add("de", 2);
        if (Regex.IsMatch(text, @"[ñ¿¡]")) Add("es", 3);
        if (Regex.IsMatch(text, @"[ãõ]")) Add("pt", 3);
        if (Regex.IsMatch(text, "[èêàùœ]")) Add("fr", 2);
        // Any word containing "ij", or an ë or ï, gives Dutch one point.
        if (Regex.IsMatch(text, @"\b\w*ij\w*\b|[ëï]", RegexOptions.IgnoreCase)) Add("nl", 1);
        // Each lower-cased run of letters adds one point to every language whose list holds it, so
        // shared words like "me" count for several languages.
        foreach (System.Text.RegularExpressions.Match m in Regex.Matches(text.ToLowerInvariant(), @"\p{L}+"))
            foreach (var (lang, words) in Words)
                if (words.Contains(m.Value)) Add(lang, 1);
        if (score.Count == 0) return null;
        var sorted = score.OrderByDescending(x => x.Value).ToList();
        // A tie at the top yields null: "hello merhaba" gives en 1 and tr 1. "merhaba nasıl" gives
        // tr 3 for ı plus 1 per word, 5 in all, so "tr".
        return sorted.Count > 1 && sorted[0].Value == sorted[1].Value ? null : sorted[0].Key;
    }

    /// <summary>
    /// Türkçe/İngilizce/Almanca/Fransızca/İspanyolca/Portekizce/Felemenkçe
    /// algılamasındaki günlük sözcükler.
    /// </summary>
    private static readonly (string Lang, HashSet<string> Words)[] Words = {
        ("tr", new() { "bir","ve","ne","nasıl","nasil","mi","mı","mu","mü","bu","şu","için","icin","değil","degil","var","yok","bana","beni","selam","merhaba","aç","ac","kapat","lütfen","lutfen","teşekkürler","sağol","neden","niye","kim","nerede","hangi","olur","yap","yaz","söyle","hava","bugün","yarın","şarkı","müzik","dakika","saat","kanka","evet","hayır","tamam","naber","iyi","ben","sen" }),
        ("en", new() { "the","is","are","what","how","you","your","please","open","can","could","would","and","to","of","for","with","this","that","my","me","it","do","does","play","weather","today","tomorrow","hello","hi","thanks","yes","when","where","why","who" }),
        ("de", new() { "der","die","das","und","ist","ich","du","nicht","mit","wie","was","bitte","danke","ein","eine","auf","für","ja","nein","hallo","heute","morgen","öffne","spiel","wetter","warum","wer","wo","kannst","mir","mich","es","sie","wir" }),
        ("fr", new() { "le","la","les","et","est","je","tu","vous","pas","avec","comment","quoi","merci","un","une","pour","oui","non","bonjour","salut","aujourd'hui","demain","ouvre","joue","météo","pourquoi","qui","où","peux","moi","il","elle","nous","ce" }),
        ("es", new() { "el","los","las","y","es","yo","tú","usted","no","con","cómo","como","qué","que","gracias","un","una","para","sí","hola","hoy","mañana","abre","pon","tiempo","por","quién","dónde","puedes","me","mi","está","esta","nosotros" }),
        ("pt", new() { "o","os","as","e","é","eu","você","não","com","como","quê","obrigado","obrigada","um","uma","para","sim","olá","oi","hoje","amanhã","abra","toque","tempo","porque","quem","onde","pode","me","meu","está","isso","nós" }),
        ("nl", new() { "de","het","een","en","is","ik","jij","je","niet","met","hoe","wat","alsjeblieft","bedankt","dank","voor","ja","nee","hallo","hoi","vandaag","morgen","open","speel","weer","waarom","wie","waar","kun","kan","mij","me","mijn","dit","dat","we","zijn" }),
    };
}
