/*
 * Handles commands recognised locally without a remote model. It opens programs, the app's own
 * site, Windows Settings pages and known folders, and it cleans user text before pattern matching.
 * Normalize lowercases the input and drops filler words so that the anchored regexes can match.
 * StripSuffix trims a Turkish case ending only when the shorter name is already a known entry. Say
 * and Tone build each LocalReply from a chatty line and a list of action lines. The chatty line is
 * picked at random from a pool chosen by the current personality and language.
 */
using Ical.Net;
using Ical.Net.CalendarComponents;
using MimeKit;
using System.Drawing.Imaging;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Velopack;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using PopClient = MailKit.Net.Pop3.Pop3Client;

namespace Welvavel;

// ============================================================
//  Uygulama bağlamı: dock penceresi.
// ============================================================
sealed partial class WelvavelContext : ApplicationContext
{
    // ---------------- Uygulama / site açma ----------------
    LocalReply OpenProgram(string text)
    {
        // The trimmed, unquoted name is used only for the not-found message. ResolveProgram
        // receives the raw text, so "\"spotify\" " is shown as spotify while the original string
        // is what gets resolved.
        string name = text.Trim().Trim('"');
        // A null result means no match. Otherwise the result is a tuple of the program id, its
        // launch arguments and the target to start.
        var hit = Apps.ResolveProgram(text, files);
        if (hit is null)
            return new LocalReply(Tone("appNotFound", name),
                new() { L.T($"✗ \"{name}\" bulunamadı", $"✗ \"{name}\" not found") });
        var (id, args, target) = hit.Value;
        string shown = Apps.NameOf(id);
        // If Open throws, the reply has an empty tone, carries the exception message, and nothing
        // is logged.
        try { Apps.Open(target, args); }
        catch (Exception ex) { return new LocalReply("", new() { $"✗ {shown}: {ex.Message}" }); }
        // The log entry is written only after a successful launch. Arguments are appended with a
        // leading space only when they are non-empty.
        Log.Write("aç", $"program: {id}{(args.Length > 0 ? " " + args : "")}");
        // The display name is passed as the note, so the personality template inserts it into
        // lines such as "{x} açılıyor".
        return Say("open", L.T($"✓ {shown} açıldı", $"✓ {shown} opened"), shown);
    }

    /// <summary>
    /// Nothing here catches exceptions from OpenExternal. The confirmation is returned
    /// unconditionally once the call returns.
    /// </summary>
    LocalReply OpenOwnSite()
    {
        OpenExternal(OwnSite);
        return Say("open", L.T("✓ dock-assistant.example açıldı", "✓ dock-assistant.example opened"), "dock-assistant.example");
    }

    // ================= SİSTEM AYARLARI =================
    // Normalize edilmiş ifadeden Windows Ayarları özel sayfasını bulur.
    static string? SettingsPage(string key)
    {
        // Returns one of three kinds of value: null when no pattern matches, "" for an empty key
        // or a bare system word, and otherwise a Settings page name.
        key = key.Trim();
        if (key.Length == 0) return "";
        // The patterns are tried in array order and the first match wins. Because they are
        // anchored only at the start, "sesi kıs" still hits "sound". "wi-fi" and "kablosuz ağ"
        // reach network-wifi before the broader network entry is tested. "apps" matches only as a
        // whole word or before a space, and the system row needs the whole key, so "windows
        // update" falls to windowsupdate.
        var map = new (string Rx, string Uri)[]
        {
            (@"^(ekran|g[öo]r[üu]nt[üu]|monit[öo]r|[çc][öo]z[üu]n[üu]rl[üu]k|display|screen|resolution)", "display"),
            (@"^(ses|hoparl[öo]r|mikrofon|sound|audio|speaker|microphone)", "sound"),
            (@"^bluetooth", "bluetooth"),
            (@"^(wi-?fi|kablosuz|wireless)", "network-wifi"),
            (@"^(a[ğg]|internet|network)", "network"),
            (@"^(arka ?plan|duvar ka[ğg]|background|wallpaper)", "personalization-background"),
            (@"^(renk|colou?r)", "colors"),
            (@"^(tema|theme)", "themes"),
            (@"^(kilit ekran|lock ?screen)", "lockscreen"),
            (@"^(ki[şs]iselle[şs]tirme|personali[sz]ation)", "personalization"),
            (@"^(g[öo]rev [çc]ubu[ğg]|taskbar)", "taskbar"),
            (@"^(ba[şs]lang[ıi][çc]|startup)", "startupapps"),
            (@"^(varsay[ıi]lan|default app)", "defaultapps"),
            (@"^(uygulama|apps?$|apps? )", "appsfeatures"),
            (@"^(bildirim|notification)", "notifications"),
            (@"^(odak|rahats[ıi]z|focus|do not disturb)", "quiethours"),
            (@"^(g[üu][çc]|pil|uyku|enerji|power|battery|sleep)", "powersleep"),
            (@"^(depolama|disk|storage)", "storagesense"),
            (@"^(fare|mouse|touchpad)", "mousetouchpad"),
            (@"^(klavye|yaz[ıi]m|keyboard|typing)", "typing"),
            (@"^(yaz[ıi]c[ıi]|printer)", "printers"),
            (@"^(kamera|camera|webcam)", "privacy-webcam"),
            (@"^(windows update|g[üu]ncelleme|update)", "windowsupdate"),
            (@"^(hakk[ıi]nda|sistem bilgi|bilgisayar hakk|about)", "about"),
            (@"^(tarih|saat|date|time)", "dateandtime"),
            (@"^(dil|b[öo]lge|language|region)", "regionlanguage"),
            (@"^(gizlilik|privacy)", "privacy"),
            (@"^(oyun|gaming)", "gaming-gamebar"),
            (@"^(gece [ıi][şs][ıi][ğg]|night ?light)", "nightlight"),
            (@"^([çc]oklu g[öo]rev|multitasking)", "multitasking"),
            (@"^(pano|clipboard)", "clipboard"),
            (@"^(hesap|account)", "yourinfo"),
            (@"^(sistem|windows|system)$", ""),
            (@"^(vpn)", "network-vpn"),
            (@"^(eri[şs]ilebilirlik|accessibility)", "easeofaccess"),
        };
        // Matching ignores case, so a key that has not been lowercased still matches the lowercase
        // patterns.
        foreach (var (rx, page) in map)
            if (Regex.IsMatch(key, rx, RegexOptions.IgnoreCase))
                return page;
        // A null result is distinct from "" here: no entry matched at all.
        return null;
    }

    // ---------------- Klasör açma ("belgelerimi aç") ----------------
    static string? KnownFolderKey(string n)
    {
        // Maps a word prefix to a canonical folder key. StartsWith is case-sensitive, so the input
        // is expected in lowercase, as Normalize produces. For example, "indirilenlerimi" starts
        // with "indir" and gives "indirilenler", and "belge" gives "belgeler".
        var map = new (string Key, string[] Words) []
        {
            ("belgeler", new[] { "belge" }),
            ("indirilenler", new[] { "indir" }),
            ("masaüstü", new[] { "masa" }),
            ("resimler", new[] { "resim" }),
            ("müzik", new[] { "müzik", "muzik" }),
            ("videolar", new[] { "video" }),
        };
        // Rows and their words are checked in order, and the first prefix that matches decides the
        // key.
        foreach (var (key, words) in map)
            foreach (var w in words)
                if (n.StartsWith(w)) return key;
        // Returns null when no prefix matches, which lets StripSuffix use this as a known-folder
        // test.
        return null;
    }

    // ================= KOMUT YORUMLAYICI =================

    static Match Rx(string s, string pattern) =>
        Regex.Match(s, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Metni yakalama için sadeleştir: küçük harf + yaygın dolgu kelimelerini at.</summary>
    static string Normalize(string s)
    {
        // In English mode the dotted capital İ is first turned into a plain i, then lowercased
        // invariantly. Otherwise the text is lowercased with TrC.
        s = L.En ? s.Trim().Replace('\u0130', 'i').ToLowerInvariant() : s.Trim().ToLower(TrC);
        // Quotes are included as well as sentence punctuation, so "saat kaç?" becomes "saat kaç ".
        s = Regex.Replace(s, @"[!?.…""“”]+", " ");         // noktalama → boşluk (\b ile çalışsın)
        // The + lets stacked openers such as "hey welvavel, " be removed in one pass. They are removed
        // only at the start of the text.
        s = Regex.Replace(s, @"^(hey |hi |hello |selam |welvavel[, ]+)+", "");
        // The filler words are replaced by a space only as whole words, anywhere in the text. For
        // example, "lütfen spotify'ı aç" becomes " spotify'ı aç".
        s = Regex.Replace(s, @"\b(l[üu]tfen|acaba|bi|hemen|bakal[ıi]m|ya|bana|benim i[çc]in|welvavel)\b", " ");
        // English openers are removed only at the very start, while "please" and "for me" are
        // removed wherever they appear.
        s = Regex.Replace(s, @"^(please |can you |could you |would you |will you )+|\b(please|for me)\b", " ");
        // This keeps StripSuffix working, because it cuts at the straight apostrophe only.
        s = s.Replace("\u2019", "'");                       // kıvrık kesme işareti → düz
        // Collapses the gaps left by the replacements above, so " spotify'ı  aç " ends as
        // "spotify'ı aç".
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// <summary>Fiil/ek sonrası ad parçasını temizle: "spotify'ı" → "spotify";
    /// "tarayıcıyı" → "tarayıcı". Eki yalnız kırpılmış ad bilinen bir program, site
    /// ya da klasör ise atar.</summary>
    static string StripSuffix(string n)
    {
        n = n.Trim();
        // For example, "spotify'ı" becomes "spotify" before any lookup is made.
        n = Regex.Replace(n, @"'.*$", "");                   // kesme işaretinden sonrasını at
        if (Apps.LooksLikeProgram(n)) return n;             // program adı gibi görünüyor
        // Sites are keyed without spaces, so a name with spaces matches its spaceless key and is
        // returned unchanged.
        if (Apps.FindByName(n) is not null || Sites.ContainsKey(n.Replace(" ", ""))) return n;
        // Removes one trailing ending, taking the leftmost place where a listed ending runs to the
        // end of the word. "belgeleri" loses "leri" to give "belge", and "tarayıcıyı" loses "yı"
        // to give "tarayıcı".
        var cut = Regex.Replace(n, @"(y[ıiuü]|n[ıiuü]|[ıiuü]|y[ae]|[ae]|ler[ie]?|lar[ıi]?)$", "");
        // The cut is kept only if it is at least two characters long and names a known app, site
        // or folder prefix. "belge" passes through KnownFolderKey, while an unknown word keeps its
        // original form rather than being shortened.
        if (cut.Length >= 2 && (Apps.FindByName(cut) is not null || Sites.ContainsKey(cut.Replace(" ", "")) || KnownFolderKey(cut) is not null))
            return cut;                                     // yalnız SAĞLAM kayıtlara indiriyorsak
        // Falls back to the untrimmed name so that unrecognised words are not altered.
        return n;
    }

    /// <summary>
    /// An empty string is returned as is. Otherwise only the first character is uppercased, using
    /// L.Culture.
    /// </summary>
    static string Capital(string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], L.Culture) + s[1..];

    // ================= KARAKTER KİŞİLİĞİ (yerel şablon) =================
    LocalReply Say(string kind, string action, string? note = null) =>
        new(Tone(kind, note), new() { action });

    /// <summary>
    /// The pool is chosen by Premium.Personality and the language flag, and one entry is picked
    /// uniformly at random. A pool of three lines gives each line a one-in-three chance.
    /// </summary>
    static string Tone(string kind, string? x = null)
    {
        string p = Premium.Personality;
        string[] a = L.En ? ToneEn(kind, p, x) : ToneTr(kind, p, x);
        return L.X(a[Random.Shared.Next(a.Length)], null);
    }

    // Türkçe yanıt havuzu: kişiliğe göre seçilir (yakin/gamer/kanka/standart/resmi, diğerleri varsayılan).
    static string[] ToneTr(string kind, string p, string? x)
    {
        // This flag covers both the formal and the standard personality. It is used only by the
        // single-line kinds near the end of the switch.
        bool plain = p is "resmi" or "standart";
        // Each kind switches on the personality and has a default row. A personality without its
        // own row, such as "standart" for appNotFound, gets the default. An unknown kind always
        // yields "Tamam!". A null x interpolates as empty text.
        return kind switch
        {
            "open" => p switch
            {
                "yakin" => new[] { $"Hemen açıyorum canım: {x} 💜", $"{x} geliyor, buyur!" },
                "gamer" => new[] { $"{x} yüklendi, let's go! 🎮", $"{x} spawn oldu, GG! ⚔\uFE0F" },
                "kanka" => new[] { $"Hallettim kanka, {x} açılıyor! 🚀", $"Tamamdır kanka, {x} geliyor!", $"Al bakalım, {x} açık!" },
                "standart" => new[] { $"{x} açılıyor." },
                "resmi" => new[] { $"{x} sizin için açılıyor." },
                _ => new[] { $"Tamamdır, {x} açılıyor! ✨", $"Yaşasın, {x} geliyor!", $"Hemen açıyorum: {x}!" },
            },
            "appNotFound" => p switch
            {
                "gamer" => new[] { $"\"{x}\" haritada yok 🤔 Dock'a sürükleyip eklersen bir dahakine tek tıkla açarım!" },
                "kanka" => new[] { $"Kanka \"{x}\" diye bir şey bulamadım. Dock'a sürükleyip eklersen bir dahakine anında açarım!" },
                "resmi" => new[] { $"\"{x}\" adında bir uygulama bulamadım. Dock'a eklerseniz doğrudan açabilirim." },
                _ => new[] { $"Hmm, \"{x}\" diye bir uygulama bulamadım. Dock'a sürükleyip eklersen bir dahakine hemen açarım!" },
            },
            "pause" => p switch
            {
                "yakin" => new[] { "Müziği durdurdum, biraz sessizlik iyi gelir 🤍" },
                "gamer" => new[] { "Pause menüsü açık ⏸" },
                "kanka" => new[] { "Müzik durdu kanka, sessizlik!" },
                "standart" or "resmi" => new[] { "Müzik duraklatıldı." },
                _ => new[] { "Müziği durdurdum, biraz sessizlik 🤫" },
            },
            "play" => p switch
            {
                "yakin" => new[] { "Müzik geri geldi, keyfine bak 🎶" },
                "gamer" => new[] { "Soundtrack geri geldi, let's go! 🎧" },
                "kanka" => new[] { "Bas gaza kanka, müzik çalıyor! 🎧" },
                "standart" or "resmi" => new[] { "Müzik çalıyor." },
                _ => new[] { "Müzik geri geldi, dans zamanı! 🎶" },
            },
            "next" => p switch
            {
                "gamer" => new[] { "Sıradaki parça, skip! ⏭" },
                "standart" or "resmi" => new[] { "Sonraki şarkıya geçildi." },
                _ => new[] { "Sıradaki şarkı geliyor! ⏭", "Geçtim, bakalım sıradaki nasıl! 🎶" },
            },
            "time" => p switch
            {
                "gamer" => new[] { $"Saat {x}, oyun saati mi? 🎮" },
                "kanka" => new[] { $"Saat {x} kanka!" },
                "resmi" => new[] { $"Saat {x}." },
                _ => new[] { $"Saat {x}! ⏰" },
            },
            "timer" => p switch
            {
                "yakin" => new[] { $"Tamam canım, {x} sonra seni dürterim 💜" },
                "gamer" => new[] { $"Cooldown başladı: {x} sonra haber veririm ⏱" },
                "kanka" => new[] { $"Tamam kanka, {x} sonra dürterim!" },
                "resmi" => new[] { $"Hatırlatma kuruldu: {x}." },
                "standart" => new[] { $"Hatırlatma kuruldu ({x})." },
                _ => new[] { $"Tamamdır, {x} sonra hatırlatacağım! ⏱", $"Not aldım, {x} sonra seni dürterim! ⏰" },
            },
            "timerAt" => p switch
            {
                "gamer" => new[] { $"Görev kuruldu: saat {x} olunca ping atarım 🎯" },
                "kanka" => new[] { $"Tamam kanka, saat {x} olunca dürterim!" },
                "resmi" or "standart" => new[] { $"Hatırlatma kuruldu: {x}." },
                _ => new[] { $"Tamamdır, saat {x} olunca hatırlatacağım! ⏰" },
            },
            "dndOn" => p switch
            {
                "yakin" => new[] { "Rahatsız etmeyin açık, ben de biraz uzanayım 😴" },
                "gamer" => new[] { "AFK moduna geçiyorum 😴" },
                "resmi" => new[] { "Rahatsız etmeyin modu açıldı." },
                _ => new[] { "Rahatsız etmeyin açık, ben biraz kestiriyorum... 😴" },
            },
            "dndOff" => p switch
            {
                "gamer" => new[] { "Respawn! Bildirimler geri geldi ☀" },
                "resmi" => new[] { "Rahatsız etmeyin modu kapatıldı." },
                _ => new[] { "Uyandım! Bildirimler geri geldi ☀" },
            },
            "focus" => p switch
            {
                "yakin" => new[] { $"{x} dakika odaklanıyoruz, sen işine bak, gerisini ben düşünürüm 💜" },
                "gamer" => new[] { $"{x} dakikalık boss fight başladı! Bildirimleri ben tutarım ⚔\uFE0F" },
                "resmi" => new[] { $"{x} dakikalık odak süresi başladı. Bildirimler susturuldu." },
                "kanka" => new[] { $"Hadi kanka, {x} dakika full odak! Bildirimleri ben tutarım 💪" },
                _ => new[] { $"{x} dakika odaklanıyoruz! Bildirimleri ben tutarım 🎯" },
            },
            "focusStop" => p switch
            {
                "gamer" => new[] { "Görev tamamlandı, GG! 🏆" },
                "resmi" => new[] { "Odak modu sonlandırıldı." },
                _ => new[] { "Odak modunu bitirdim. Eline sağlık! 🙌" },
            },
            "calendarEmpty" => p switch
            {
                "gamer" => new[] { $"{x} takvim bomboş, free roam günü! 🎮" },
                "resmi" => new[] { $"{x} takviminizde etkinlik yok." },
                "kanka" => new[] { $"{x} takvim bomboş kanka, keyfine bak! 🌴" },
                _ => new[] { $"{x} takviminde etkinlik yok. Rahat bir gün! ☀" },
            },
            "settings" => p switch
            {
                "kanka" => new[] { $"{x} açılıyor kanka, kurcala bakalım!" },
                "standart" => new[] { $"{x} açılıyor." },
                "resmi" => new[] { $"{x} açılıyor." },
                _ => new[] { $"{x} açılıyor! İstediğini oradan ayarlayabilirsin ✨" },
            },
            "folder" => p switch
            {
                "kanka" => new[] { $"{x} klasörü açık kanka!" },
                "standart" or "resmi" => new[] { $"{x} klasörü açılıyor." },
                _ => new[] { $"{x} klasörünü açtım! 📁" },
            },
            "folderNotFound" => p switch
            {
                "resmi" => new[] { $"\"{x}\" adında bir klasör bulamadım." },
                _ => new[] { $"Hmm, \"{x}\" diye bir klasör bulamadım. Dosya bulucuda (büyüteç) aramayı dener misin?" },
            },
            "prev" => p switch
            {
                "standart" or "resmi" => new[] { "Önceki şarkıya dönüldü." },
                _ => new[] { "Bir öncekine döndük! ⏮" },
            },
            "nowPlaying" => p switch
            {
                "resmi" => new[] { $"Şu anda çalan: {x}." },
                _ => new[] { $"Şu an çalan: {x} 🎵" },
            },
            "date" => p switch
            {
                "resmi" => new[] { $"Bugün {x}." },
                _ => new[] { $"Bugün {x}! 📅" },
            },
            "calendarNone" => p switch
            {
                "resmi" => new[] { "Henüz bir takvim bağlanmadı. Ayarlar → Takvim bölümünden ekleyebilirsiniz." },
                _ => new[] { "Henüz bir takvim bağlamadın. Ayarlar → Takvim'den eklersen programını hep bilirim! 📅" },
            },
            "shuffle" => new[] { plain ? "Karıştırma modu değiştirildi." : "Karıştırmayı değiştirdim, sürprizlere hazır ol! 🔀" },
            "nothingPlaying" => new[] { p == "resmi" ? "Şu anda bir müzik çalmıyor." : "Şu an bir müzik çalmıyor. Bir şey açayım mı? 🎧" },
            "volUp" => new[] { plain ? "Ses açıldı." : "Sesi açtım! 🔊" },
            "volDown" => new[] { plain ? "Ses kısıldı." : "Sesi kıstım 🔉" },
            "mute" => new[] { plain ? "Ses kapatıldı (ya da geri açıldı)." : "Sesi kapattım, tekrar söylersen açarım 🔇" },
            "welvavelSettings" => new[] { plain ? "Ayarlarım açılıyor." : "Ayarlarım burada! ⚙" },
            "calc" => new[] { plain ? "Hesap makinesi açılıyor." : "Hesap makinem hazır! 🧮" },
            "find" => new[] { plain ? "Dosya bulucu açılıyor." : "Hadi bulalım! 🔍" },
            "mail" => new[] { plain ? "Gelen kutusu açılıyor." : "Maillerin burada! ✉" },
            "mailNew" => new[] { plain ? "Yeni mail açılıyor." : "Yazalım bakalım! ✍" },
            _ => new[] { "Tamam!" },
        };
    }
}
