/*
 * Builds the text blocks the assistant model receives: recent capture files, a time-limited system
 * snapshot, and the chat-changeable settings with their current and allowed values. The
 * ChatSettings table works in both directions. SettingsForAi describes each entry to the model,
 * and ApplyChatSetting validates a key and value the model sends back in a [[ayar|anahtar|değer]]
 * tag, checks the Premium and costume locks, then applies the change and pushes the new settings
 * to the dock. TryLanguage handles language-change requests locally by pattern matching, uses
 * LangOf to turn a word into a UI code, and takes its label from the first table entry.
 */
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    static string CapturesForAi()
    {
        var shots = NewestFilesByExt(ShotsDir, [".png", ".jpg", ".jpeg"]);
        var clips = NewestFilesByExt(ClipsDir, [".mp4", ".mkv", ".webm"]);
        // Sizes are divided by 1048576 (1024×1024) and shown with at most one decimal, so a
        // 1,572,864-byte file reads "1.5 MB" and a 3,145,728-byte one reads "3 MB".
        string Row(FileInfo f) => $"{f.Name} ({f.LastWriteTime:yyyy-MM-dd HH:mm}, {f.Length / 1048576.0:0.#} MB)";
        StringBuilder sb = new("Kayıtlar (Ayarlar → Kayıtlar; Yakala panelinden de açılır):\n");
        // Only the five newest files are listed, to keep the prompt short. The totals still count
        // every file.
        sb.AppendLine($"Ekran görüntüleri: {shots.Count} dosya, {shots.Sum(f => f.Length) / 1048576.0:0.#} MB, klasör {ShotsDir}."
            + (shots.Count > 0 ? " Son: " + string.Join("; ", shots.Take(5).Select(Row)) : ""));
        sb.AppendLine($"Video kayıtları ve oyun klipleri: {clips.Count} dosya, {clips.Sum(f => f.Length) / 1048576.0:0.#} MB, klasör {ClipsDir}."
            + (clips.Count > 0 ? " Son: " + string.Join("; ", clips.Take(5).Select(Row)) : ""));
        // TrimEnd drops the newline that AppendLine leaves after the clips line.
        return sb.ToString().TrimEnd();
    }

    static async Task<string> SystemForAiAsync()
    {
        // Both readers run together on the thread pool. The hardware result is typed as object?,
        // which System.Text.Json serializes by its runtime type.
        var work = Task.Run(() => (cpu: (object?)SysInfo.Read(), live: SysMon.Read(SysMon.All)));
        try
        {
            // WaitAsync throws a TimeoutException after six seconds. The catch below turns that,
            // or any reader failure, into an empty string, so the prompt simply lacks this block.
            // The readers are not cancelled and may keep running afterwards.
            var (cpu, live) = await work.WaitAsync(TimeSpan.FromSeconds(6));
            var sb = $"Bilgisayar (dock → Sistem bilgisi ve sistem takibi; anlık değerler): {JsonSerializer.Serialize(live, Json.Options)}"
                   + $"\nDonanım: {JsonSerializer.Serialize(cpu, Json.Options)}";
            // Caps the block at 4000 characters plus an ellipsis to bound the prompt size.
            return sb.Length > 4000 ? sb[..4000] + "…" : sb;
        }
        catch { return ""; }
    }

    /// <summary>Sohbetten değiştirilebilen ayarlar (anahtar aynı açıklamalarla modelin promptuna girer).</summary>
    static ChatSetting[] ChatSettings => chatSettings ??= new ChatSetting[]
    {
        new("language", "choice", L.Codes.Append("system").ToArray(), "Welvavel'in arayüz dili (system: Windows'un dili)", "Dil", "Language"),
        new("uiLook", "choice", ["default", "glassy", "shiny"], "görünüm (Ayarlar → Renk ve kostüm)", "Görünüm", "Look"),
        new("costume", "choice", Costumes.Append("none").ToArray(),
            "Welvavel'in kostümü (none: kostüm yok; hediye ve başarım kostümleri açılınca giyilir; ülke bayraklı şapka: flag-TR gibi)", "Kostüm", "Outfit", "costume"),
        new("personality", "choice", ["standart", "kanka", "yakin", "dost", "resmi", "gamer"], "konuşma tarzı", "Kişilik", "Personality", "persona"),
        new("appColor", "choice", ["default", "red", "bw", "blue", "yellow", "green", "pink", "orange"], "uygulama rengi (bw: siyah-beyaz)", "Uygulama rengi", "App color", "colors"),
        new("soundOn", "bool", OnOff, "Welvavel'in ses efektleri", "Sesler", "Sounds"),
        new("volume", "int:0:100", [], "Welvavel'in ses efektlerinin düzeyi (yüzde)", "Ses düzeyi", "Volume"),
        new("soundPack", "choice", ["classic", "retro", "marimba"], "ses paketi (retro ve marimba Premium)", "Ses paketi", "Sound pack", "sounds"),
        new("specialSounds", "bool", OnOff, "özel günlerin sesleri", "Özel gün sesleri", "Special day sounds"),
        new("dnd", "bool", OnOff, "rahatsız etmeyin", "Rahatsız etmeyin", "Do Not Disturb"),
        new("hoverOpen", "bool", OnOff, "fare dock'un üstüne gelince açılır", "Üstüne gelince aç", "Open on hover"),
        new("alwaysOpen", "bool", OnOff, "dock hiç gizlenmez", "Sürekli açık", "Always open"),
        new("dockPinned", "bool", OnOff, "dock sabit kalır", "Dock'u sabitle", "Pin the dock"),
        new("altMode", "choice", ["normal", "inverted"], "Alt tuşu: normal'de basılıyken Welvavel gizlenir, inverted'da yalnızca basılıyken erişilir", "Alt tuşu", "Alt key"),
        new("uiZoom", "int:50:200", [], "Welvavel'in boyutu (yüzde, 5'in katı)", "Boyut", "Size"),
        new("danceWithMusic", "bool", OnOff, "müzik çalarken dans etme", "Müzik çalınca Welvavel dans etsin", "Welvavel dances when music plays"),
        new("quietInFullscreen", "bool", OnOff, "tam ekranda (film, oyun, sunum) sessiz kalma", "Tam ekranda sessiz", "Quiet in full screen"),
        new("gameMode", "bool", OnOff, "oyun modu", "Oyun modu", "Game mode"),
        new("autoGameMode", "bool", OnOff, "oyun açılınca oyun modunu kendiliğinden açma", "Otomatik oyun modu", "Automatic game mode"),
        new("notifySeconds", "int:3:60", [], "bildirim balonunun ekranda kalma süresi (saniye)", "Bildirim süresi", "Notification time"),
        new("screenTime", "bool", OnOff, "ekran süresi kaydı", "Ekran süresi", "Screen time", "stats"),
        new("weeklySummary", "bool", OnOff, "Pazar akşamı haftalık özet", "Haftalık özet", "Weekly recap", "stats"),
        new("restReminder", "bool", OnOff, "mola hatırlatıcı", "Mola hatırlatıcı", "Break reminder"),
        new("restMinutes", "int:20:600", [], "kaç dakikada bir mola hatırlatılır", "Mola aralığı", "Break interval"),
        new("missYou", "bool", OnOff, "uzun süre konuşulmayınca \"seni özledim\" demesi", "Seni özledim", "Missing you"),
        new("nickname", "text", [], "Welvavel'in kullanıcıya hitap ettiği ad (boş: adsız)", "Hitap", "Nickname"),
        new("meetingMode", "bool", OnOff, "toplantıda sessiz kalma", "Toplantı modu", "Meeting mode"),
        new("replayOn", "bool", OnOff, "oyun klipleri (son saniyeleri kaydetmeye hazır bekler)", "Oyun klipleri", "Game clips"),
        new("replayAlways", "bool", OnOff, "klip almayı oyun dışında da kullanma", "Oyun dışında da kaydet", "Record outside games too"),
        new("replaySeconds", "choice", ["15", "30", "60", "120", "300"], "klip uzunluğu (saniye)", "Klip uzunluğu", "Clip length"),
        new("gameOverlay", "bool", OnOff, "oyunda FPS göstergesi", "FPS göstergesi", "FPS overlay"),
        new("clipHistory", "bool", OnOff, "kopyalama geçmişi", "Kopyalama geçmişi", "Clipboard history"),
        new("textShortcuts", "bool", OnOff, "metin kısayolları", "Metin kısayolları", "Text shortcuts"),
        new("autostart", "bool", OnOff, "Windows açılınca Welvavel'in başlaması", "Windows'la başla", "Start with Windows"),
        new("autoUpdate", "bool", OnOff, "güncellemeleri kendiliğinden kurma", "Güncellemeleri kendisi yapsın", "Update automatically"),
        new("winNotify", "bool", OnOff, "Windows bildirimlerini Welvavel'in göstermesi", "Windows bildirimlerini Welvavel söylesin", "Welvavel announces Windows notifications"),
        new("tempAlert", "bool", OnOff, "işlemci/ekran kartı ısınınca uyarı", "Sıcaklık uyarısı", "Temperature alert"),
        new("mailNotify", "bool", OnOff, "yeni mail bildirimi", "Yeni maillerde haber ver", "Tell me about new mail", "mail"),
        new("morningSummary", "bool", OnOff, "günaydın özeti", "Günaydın özeti", "Morning summary", "calendar"),
    };

    /// <summary>Ayarlar modelinin promptu.</summary>
    string SettingsForAi(string q)
    {
        // The settings are read as JSON so each ChatSetting key can be looked up by property name.
        // A key the DTO lacks shows as "-", except costume and language, which get their fallbacks
        // below.
        var settings = JsonSerializer.SerializeToElement(SettingsDto(), Json.Options);
        bool locked = !Premium.Active;
        var sb = new StringBuilder();
        sb.AppendLine("[Welvavel'in ayarları. Kullanıcı birini değiştirmeni isterse cevabının sonuna [[ayar|anahtar|değer]] yaz (açık/kapalı ayarlarda değer ac ya da kapat); listede olmayan bir ayarı değiştiremezsin, Ayarlar'da nerede olduğunu söyle. Kullanıcı dil değiştirmek istiyor ama hangi dili söylemediyse sor.]");
        sb.AppendLine($"Welvavel Premium: {(locked ? "yok (Premium işaretli ayarlar değişmez)" : "açık")}. Şimdiki arayüz dili: {LangNative.GetValueOrDefault(L.Code, L.Code)}.");
        foreach (var c in ChatSettings)
        {
            // Bools become the same ac/kapat words the model is told to write back, so it can echo
            // them. A null becomes empty.
            string cur = settings.TryGetProperty(c.Key, out var v)
                ? v.ValueKind switch { JsonValueKind.True => "ac", JsonValueKind.False => "kapat", JsonValueKind.Null => "", _ => v.ToString() }
                : "";
            // An empty costume or language means none or system, which are the values the model
            // may send for them.
            if (c.Key == "costume" && cur.Length == 0) cur = "none";
            if (c.Key == "language" && cur.Length == 0) cur = "system";
            // The full costume list is long, so it is sent only when the question mentions
            // costumes in one of several languages; otherwise the model gets a short hint. Int
            // kinds are written as a range, so "int:0:100" gives "0-100 arası sayı".
            string vals = c.Key == "costume" && !Regex.IsMatch(q, "kost[üu]m|costume|outfit|disfraz|fantasia|костюм|衣装|의상|服装")
                ? "kostüm kimliği (İngilizce, ör. pirate, halloween, cat; tam liste kostüm sorulunca gelir) ya da none"
                : c.Kind.StartsWith("int") ? c.Kind.Split(':')[1] + "-" + c.Kind.Split(':')[2] + " arası sayı"
                : c.Kind == "text" ? "metin" : string.Join(", ", c.Values);
            // Example row: "volume = 80 · … · değerler: 0-100 arası sayı". The Premium marker is
            // added only for Premium-tagged entries while Premium is inactive.
            sb.AppendLine($"{c.Key} = {(cur.Length > 0 ? cur : "-")} · {c.Desc} · değerler: {vals}{(c.Premium != null && locked ? " · Premium" : "")}");
        }
        return sb.ToString().TrimEnd();
    }

    // ---- sohbetten ayar değiştirme (model [[ayar|anahtar|değer]] ile söyler) ----

    static string SettingLabel(ChatSetting c) => L.T(c.Tr, c.En);

    /// <summary>
    /// Accepts Turkish and English yes/no words, with or without Turkish letters, and returns
    /// "true" or "false" as strings. Null marks an unrecognized word so the caller can reject it.
    /// </summary>
    static string? ParseBool(string v) => v.Trim().ToLowerInvariant() switch
    {
        "ac" or "aç" or "on" or "acik" or "açık" or "true" or "evet" or "yes" or "enable" or "enabled" or "1" => "true",
        "kapat" or "kapa" or "off" or "kapali" or "kapalı" or "false" or "hayir" or "hayır" or "no" or "disable" or "disabled" or "0" => "false",
        _ => null,
    };

    string ApplyChatSetting(string key, string raw)
    {
        // Keys match case-insensitively after trimming, so "DND " finds dnd. Keys outside the
        // table are refused.
        var c = ChatSettings.FirstOrDefault(x => x.Key.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));
        if (c == null) return L.T("✗ Bu ayarı sohbetten değiştiremem", "✗ I can't change that setting from chat");
        string label = SettingLabel(c), said = raw.Trim();
        object? value;
        string? shown = null;
        if (c.Kind == "bool")
        {
            var b = ParseBool(said);
            if (b == null) return $"✗ {label}";
            value = b == "true"; shown = (bool)value ? L.T("açık", "on") : L.T("kapalı", "off");
        }
        else if (c.Kind.StartsWith("int"))
        {
            var p = c.Kind.Split(':');
            // Every character except digits and minus signs is stripped before parsing, so "%150"
            // or "150 percent" becomes 150. Text with no digits fails.
            if (!int.TryParse(Regex.Replace(said, @"[^\d-]", ""), out var n)) return $"✗ {label}";
            // Out-of-range numbers are clamped rather than rejected: for uiZoom (50..200), 300
            // becomes 200 and 20 becomes 50.
            value = n = Math.Clamp(n, int.Parse(p[1]), int.Parse(p[2]));
            shown = n.ToString(CultureInfo.InvariantCulture) + (c.Key is "volume" or "uiZoom" ? "%" : "");
        }
        else if (c.Kind == "text")
        {
            // Text is cut to 30 characters. An empty value is still stored, but shown stays null,
            // so the reply carries only the label.
            value = said.Length > 30 ? said[..30] : said;
            shown = said.Length > 0 ? (string)value : null;
        }
        else
        {
            // A match returns the table's own spelling, so "Glassy" stores "glassy". A costume not
            // in the list is still accepted as a flag hat when it looks like flag-xx, with the
            // country part upper-cased: "flag-tr" becomes "flag-TR".
            var v = c.Values.FirstOrDefault(x => x.Equals(said, StringComparison.OrdinalIgnoreCase))
                    ?? (c.Key == "costume" && Regex.IsMatch(said, @"^flag-[A-Za-z]{2}$") ? "flag-" + said[5..].ToUpperInvariant() : null);
            if (v == null) return $"✗ {label}";
            // replaySeconds choices are strings in the table but are stored as an int.
            value = c.Key == "replaySeconds" ? int.Parse(v) : v;
            // Only these keys get a friendly display value; the others fall back to the bare label
            // in the reply.
            shown = c.Key switch
            {
                "language" => v == "system" ? L.T("Sistem dili", "System language") : LangNative[v],
                "uiLook" => v switch { "glassy" => "Glassy", "shiny" => "Shiny", _ => "Default" },
                "replaySeconds" => v + " s",
                "altMode" => v == "inverted" ? "Inverted" : "Normal",
                _ => null,
            };
        }
        // Premium kilidi ve kostüm açılma şartı UI'daki seçimle aynı sınırlardan geçer.
        bool atDefault = c.Key switch { "costume" => (string)value == "none", "personality" => (string)value == "standart",
            "appColor" => (string)value == "default", "soundPack" => (string)value == "classic", _ => false };
        // Picking the default value of costume, personality, appColor or soundPack counts as
        // atDefault and passes this check. Without Premium, a user can still return those keys to
        // their free value.
        if (c.Premium != null && !Premium.Active && !atDefault) return $"✗ {label}: Welvavel Premium";
        // Any costume other than none must also pass CostumeOpen, whether it is a gift, an
        // achievement costume or a flag hat.
        if (c.Key == "costume" && (string)value != "none" && !CostumeOpen((string)value))
            return $"✗ {label}: {L.T("henüz kilitli", "still locked")}";
        // Language does not go through ApplySettings. If the stored value, with null read as
        // "system", already equals the request, the method reports success and does nothing more.
        // Otherwise it pushes a chatLang message with the code to the dock and logs it.
        if (c.Key == "language")
        {
            string lang = (string)value;
            if (lang == (SettingsStore.Current.Language ?? "system")) return $"✓ {label}: {shown}";
            Dock.Push("chatLang", new { code = lang });
            Log.Write("eylem", "sohbetten dil: " + lang);
            return $"✓ {label}: {shown}";
        }
        // The change is wrapped as a one-key JSON object and fed to ApplySettings and then
        // AfterSettings, in that order. The full DTO is pushed last so the dock shows the state
        // after both have run.
        var s = JsonSerializer.SerializeToElement(new Dictionary<string, object?> { [c.Key] = value }, Json.Options);
        ApplySettings(s);
        AfterSettings(s);
        Dock.Push("settings", SettingsDto());
        return $"✓ {label}" + (shown != null ? ": " + shown : "");
    }

    /// <summary>Kostüm açılmış mı: hediyeler dock süresine, diğerleri başarıma bağlı.</summary>
    static bool CostumeOpen(string id)
    {
        // Gifts holds tuples, so a missing id yields a default tuple whose id is null rather than
        // a null result.
        var gift = Gifts.FirstOrDefault(g => g.id == id);
        // Gifts unlock by accumulated dock time: hours × 3600 seconds, computed as a long. A
        // 10-hour gift needs DockSeconds ≥ 36000.
        if (gift.id != null) return SettingsStore.Current.DockSeconds >= gift.hours * 3600L;
        // A costume with no achievement mapping counts as open.
        return !CostumeAchv.TryGetValue(id, out var a) || Achievements.Has(a);
    }

    /// <summary>Metindeki dil adı → arayüz dil kodu.</summary>
    static string? LangOf(string word) => LangWords.FirstOrDefault(x =>
        Regex.IsMatch(word, x.rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).code;

    /// <summary>
    /// Turkish text is used directly for "tr". Any other code passes the English text and the code
    /// to L.X.
    /// </summary>
    static string In(string code, string tr, string en) => code == "tr" ? tr : L.X(en, code);

    /// <summary>Sohbetten arayüz dilini değiştirme ("dilini Almanca yap", "change your language to German").</summary>
    LocalReply? TryLanguage(string raw)
    {
        // After Normalize, the capital İ becomes i and a leading remainder such as "ın " or "'in "
        // is removed, so the patterns below start at the noun.
        string t = Regex.Replace(Normalize(raw).Replace('İ', 'i'), @"^'?[ıi]n\s+", "");
        string? word = null;
        Match m;
        // Four shapes capture the language word in group l: "dilini almanca yap", "almancaya geç",
        // "change your language to german" and "switch to german". In "almancaya geç" the lazy
        // group leaves "ya" as the suffix and captures "almanca". A bare request with no language
        // named goes to the ask reply; anything else returns null so other handlers can take the
        // message.
        if ((m = Regex.Match(t, @"^(senin |welvavel'?[iı]n |aray[üu]z(ün)? )?dil(in|ini|i)?\s+(?<l>\S+)\s+(yap|olsun|olarak ayarla|ayarla|de[ğg]i[şs]tir|[çc]evir|se[çc])\w*$")).Success
            || (m = Regex.Match(t, @"^(?<l>\S+?)(ye|ya|'?y?e|'?y?a)?\s+(ge[çc]|d[öo]n)\w*$")).Success
            || (m = Regex.Match(t, @"^(change|switch|set) (your |the |welvavel'?s )?(app |ui |interface |display )?language (to|into) (?<l>\S+)$")).Success
            || (m = Regex.Match(t, @"^(switch|change) to (?<l>\S+)$")).Success)
            word = m.Groups["l"].Value;
        else if (!Regex.IsMatch(t, @"^(senin |welvavel'?[iı]n |aray[üu]z(ün)? )?dil(in|ini|i)?\s*(de[ğg]i[şs]tir|ayarla)\w*$|^(change|switch) (your |the )?(app |ui )?language$"))
            return null;
        if (word == null)
            return new LocalReply(L.T("Hangi dili istersin? Ayarlar → Genel'deki dil listesini açtım. İstersen \"dilini Almanca yap\" de, ben değiştireyim.",
                "Which language would you like? I opened the language list in Settings → General. You can also say \"change your language to German\" and I'll switch."),
                [], "settings", "general", null, null, null);
        string? code = LangOf(word);
        // An unknown word returns null, so a phrase like "eve dön" that fits the second pattern is
        // not treated as a language request.
        if (code == null) return null;
        // Relies on language being the first ChatSettings entry; reordering the table would change
        // the label used in the reply.
        var c = ChatSettings[0];
        // The request counts as already in use only when both the active UI code and the stored
        // setting equal it. A stored null or "system" value still goes on to switch.
        if (code == L.Code && SettingsStore.Current.Language == code)
            return new LocalReply(In(code, "Zaten bu dili konuşuyorum: ", "I'm already speaking this language: ") + LangNative[code],
                [], null, null, null, null, null);
        Log.Write("yerel", "sohbetten dil: " + code);
        // Text is picked through In with the new code, so the confirmation comes in the requested
        // language. The code is passed as the reply's last argument.
        return new LocalReply(In(code, "Tamam, dilimi değiştiriyorum: ", "OK, switching my language to: ") + LangNative[code],
            ["✓ " + SettingLabel(c) + ": " + LangNative[code]], null, null, null, null, code);
    }
}
