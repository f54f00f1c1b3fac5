using System.Globalization;
using System.Text;

namespace Welvavel;

/// <summary>Welvavel'in kendi özellikleri: kimliği (dock düğmesi / sayfa paneli), adları, sohbette
/// tanınan adları ve [[ozellik|kimlik|eylem]] ile yapılabilen işleri.</summary>
static class Features
{
    /// <summary>Bir özellik. Panel: kendi penceresi var (açılabilir); Actions: eylemlerin ilk parçası
    /// ("start:25" için "start").</summary>
    public sealed record Feature(string Id, string Tr, string En, bool Panel, string[] Actions, string[] Words);

    static readonly Feature[] All =
    [
        new("chat", "Sohbet", "Chat", true, [], ["sohbet", "chat"]),
        new("memo", "Notlar", "Notes", true, ["new"], ["not", "notlar", "notes", "memo"]),
        new("notes", "Yenilikler", "What's new", true, [], ["yenilik", "what's new", "release notes"]),
        new("todo", "Yapılacaklar", "To-dos", true, ["new"], ["yapılacak", "görev", "todo", "to-do", "to do", "tasks"]),
        new("routines", "Rutinler", "Routines", true, ["run"], ["rutin", "routine"]),
        new("focus", "Odak", "Focus", true, ["start", "stop"], ["odak", "pomodoro", "focus"]),
        new("find", "Ara", "Search", true, ["query"], ["arama", "dosya ara", "search", "find"]),
        new("calc", "Hesap makinesi", "Calculator", true, [], ["hesap makine", "calculator", "calc"]),
        new("convert", "Dönüştürücü", "Converter", true, [], ["dönüştür", "converter", "convert"]),
        new("clips", "Kopyalama geçmişi", "Clipboard history", true, [], ["pano", "kopyalama geçmiş", "clipboard", "clips"]),
        new("finance", "Finans", "Finance", true, ["new"], ["finans", "harcama", "bütçe", "finance", "budget", "expenses"]),
        new("git", "Git", "Git", true, [], ["git"]),
        new("capture", "Ekran görüntüsü ve kayıt", "Capture", true, ["area", "shot", "record"], ["ekran görüntü", "ekran kayd", "capture", "screenshot", "screen record"]),
        new("audio", "Ses kaydı", "Audio recorder", true, ["record"], ["ses kayd", "audio record", "voice record"]),
        new("qr", "QR", "QR", true, ["make", "read"], ["qr", "karekod"]),
        new("meet", "Toplantı notları", "Meeting notes", true, [], ["toplantı", "meeting"]),
        new("captions", "Altyazı", "Captions", true, ["on", "off"], ["altyazı", "caption", "subtitle"]),
        new("music", "Müzik", "Music", true, [], ["müzik", "music"]),
        new("mixer", "Ses karıştırıcı", "Volume mixer", true, [], ["ses karıştırıcı", "ses mikser", "mixer", "volume mixer"]),
        new("stats", "İstatistikler", "Stats", true, [], ["istatistik", "ekran süre", "stats", "statistics", "screen time"]),
        new("sysinfo", "Sistem bilgisi", "System info", true, ["speed"], ["sistem bilgi", "hız testi", "system info", "sysinfo", "speed test"]),
        new("games", "Oyunlar", "Games", true, [], ["oyun", "games", "game library"]),
        new("fun", "Eğlence", "Fun", true, ["on", "off"], ["eğlence", "fun"]),
        new("mail", "Posta", "Mail", true, ["new"], ["posta", "mail", "e-posta", "inbox"]),
        new("rooms", "Odalar", "Rooms", true, [], ["oda", "rooms"]),
        new("achv", "Başarımlar", "Achievements", true, [], ["başarım", "rozet", "achievement", "badges"]),
        new("emoji", "Emoji", "Emoji", true, [], ["emoji"]),
        new("settings", "Ayarlar", "Settings", true, ["section"], ["ayar", "settings", "preferences"]),
        new("dnd", "Rahatsız etme", "Do not disturb", false, [], ["rahatsız etme", "do not disturb", "dnd"]),
        new("pin", "Üstte tut", "Pin", false, [], ["üstte tut", "sabitle", "pin"]),
    ];

    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static Feature? Get(string id) => All.FirstOrDefault(f => f.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string Name(Feature f) => L.T(f.Tr, f.En);

    /// <summary>Kullanıcının söylediği ad (ör. "notlarımı", "the clipboard history") hangi özellik?
    /// Türkçede ekler kalsın diye ad sözcüğün başında aranır; İngilizcede tam ya da "my/the" ile.
    /// En uzun eşleşen ad kazanır, böylece "ses kaydı" "ses"ten önce gelir.</summary>
    public static Feature? Match(string text, bool english)
    {
        var t = english ? text.Trim().ToLowerInvariant() : text.Trim().ToLower(Tr);
        if (english) t = System.Text.RegularExpressions.Regex.Replace(t, @"^(my|the|your)\s+", "");
        if (t.Length == 0) return null;
        Feature? best = null; int bestLen = 0;
        foreach (var f in All)
            foreach (var w in f.Words)
            {
                bool hit = english ? t == w || t == w + "s" : t.StartsWith(w, StringComparison.Ordinal) && t.Length - w.Length <= 6;
                if (hit && w.Length > bestLen) { best = f; bestLen = w.Length; }
            }
        return best;
    }

    /// <summary>"start:25" gibi bir eylem bu özelliğin mi? Boş eylem paneli açar (sorgu null).</summary>
    public static bool TryAction(Feature f, string arg, out string? query)
    {
        query = null;
        arg = arg.Trim();
        if (arg.Length == 0) return true;
        var head = arg.Split(':')[0].Trim().ToLowerInvariant();
        if (!f.Actions.Contains(head)) return false;
        query = arg;
        return true;
    }

    /// <summary>Sohbet sistem metnine eklenen özellik listesi; kısa hali yalnız kimlik ve ad.</summary>
    public static string Prompt(bool full)
    {
        var sb = new StringBuilder();
        sb.AppendLine(full ? "Welvavel'in özellikleri (kimlik — ad — eylemler):" : "Welvavel'in özellikleri (kimlik — ad):");
        foreach (var f in All)
        {
            sb.Append("- ").Append(f.Id).Append(" — ").Append(f.Tr);
            if (!f.Panel) sb.Append(" (penceresi yok)");
            if (full && f.Actions.Length > 0) sb.Append(" — ").Append(string.Join(", ", f.Actions));
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
