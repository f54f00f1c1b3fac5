/*
 * Turns one typed or spoken user turn into a LocalReply, or into null so the caller can handle it
 * some other way. TryLocal first tries recognizers that read the raw text. It then normalizes the
 * text, drops anything too long, and runs TryTurkish and TryEnglish, with the UI language's set
 * going first. Both sets test anchored regexes from top to bottom, and the first match wins, so
 * the order of patterns is the priority. Each match calls an action helper. The helper does the
 * side effect (media control, volume keys, reminders through hub, calendar lookups, starting
 * processes) and builds the reply, mostly through Say and Tone.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    // ---- local assistant intelligence ------------------------------------------------------

    LocalReply? TryLocal(string raw)
    {
        // A language command is checked on the raw text before anything else, and any non-null
        // reply ends the turn at once.
        var language = TryLanguage(raw);
        if (language != null) return language;
        // The speed test gets a fixed message and hands off with Cmd "sysinfo" and Query "speed".
        if (SpeedTest.Asked(raw)) return new LocalReply(L.T("Hız testini başlatıyorum 🚀 Yaklaşık 25 saniye sürer.", "Starting the speed test 🚀 It takes about 25 seconds."), new List<string>(), Cmd: "sysinfo", Query: "speed");
        // "welvavel'in/welvavel'ın ayarları" is the whole turn — don't let the generic settings branch swallow it.
        if (Regex.IsMatch(raw, @"welvavel.{0,6}\s*(ayar|settings)", RegexOptions.IgnoreCase)) return new LocalReply(Tone("welvavelSettings"), new List<string>(), Cmd: "settings");
        var mix = TryMixer(raw); if (mix != null) return mix;
        var screen = TryScreenTime(raw); if (screen != null) return screen;
        var tidy = TryTidy(raw); if (tidy != null) return tidy;
        var todo = TryTodo(raw); if (todo != null) return todo;
        var finance = TryFinance(raw); if (finance != null) return finance;
        // Only the keyword matchers below see normalized text, and the length limits apply only
        // here.
        var t = Normalize(raw);
        // Empty text, or text over 90 characters, is never matched locally. For example, a
        // 95-character sentence returns null even if it starts with "open".
        if (t.Length == 0 || t.Length > 90) return null;
        // A turn of more than nine words is left to the caller. For example, "can you please open
        // the calendar for me right now thanks" has eleven words, so it returns null.
        if (t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 9) return null;
        // The UI language decides which keywords are matched first.
        return L.En ? TryEnglish(t) ?? TryTurkish(t) : TryTurkish(t) ?? TryEnglish(t);
    }

    /// <summary>
    /// Classes like [ıi], [şs] and [çc] let each pattern accept both Turkish letters and their
    /// plain ASCII forms, so text typed without Turkish characters still matches.
    /// </summary>
    LocalReply? TryTurkish(string t)
    {
        // m is reused by each pattern that needs named groups; it is assigned inside the condition
        // that uses it.
        Match m;
        // Group 3 is the verb, and a verb starting with "a" (aç or ac) means on. For example,
        // "sessiz mod kapat" gives Dnd(false) and "odak modu aç" gives Dnd(true).
        if ((m = Rx(t, @"^(rahats[ıi]z etmeyin|rahats[ıi]z etme|sessiz mod|odak mod)\w*\s*(modu\w*)?\s*(a[çc]|kapat|kapa)\w*$")).Success) return Dnd(m.Groups[3].Value.StartsWith("a"));
        // "müziği kapat" needs the second pattern because kapat is not in the first verb list;
        // bare "dur" and "pause" also pause.
        if (Rx(t, @"^(m[üu]zi[ğg]i|[şs]ark[ıi]y[ıi]|spotify'?[ıi]?)?\s*(durdur|duraklat|sustur)\w*$").Success || Rx(t, @"^(m[üu]zi[ğg]i|[şs]ark[ıi]y[ıi])\s*kapat\w*$").Success || t is "dur" or "pause") return Music("pause");
        if (Rx(t, @"^(m[üu]zi[ğg]i|[şs]ark[ıi]y[ıi]|m[üu]zik)\s*(devam ettir|oynat|ba[şs]lat|[çc]al|a[çc])\w*$").Success || t is "devam" or "oynat" or "play") return Music("play");
        // Bare "geç" and "atla" count as skip, so this is checked after pause and play, which
        // cannot match them.
        if (Rx(t, @"^((sonraki|di[ğg]er|ba[şs]ka) [şs]ark[ıi]\w*|[şs]ark[ıi]y[ıi] (ge[çc]|atla|de[ğg]i[şs]tir)\w*|ge[çc]|atla|next)\s*(a[çc]|ge[çc]|[çc]al)?\w*$").Success) return Music("next");
        if (Rx(t, @"^([öo]nceki [şs]ark[ıi]\w*|geri d[öo]n|previous)\s*(a[çc]|[çc]al)?\w*$").Success) return Music("prev");
        if (Rx(t, @"^(m[üu]zi[ğg]i |[şs]ark[ıi]lar[ıi] )?kar[ıi][şs]t[ıi]r\w*\s*(modu\w*)?\s*(a[çc]|kapat)?\w*$").Success) return Music("shuffle");
        if (Rx(t, @"^(ne [çc]al[ıi]yor|bu [şs]ark[ıi] ne|[şs]ark[ıi]n[ıi]n ad[ıi] ne|hangi [şs]ark[ıi])\w*$").Success) return NowPlaying();
        // The extra alternative "ykselt" catches yükselt typed without its ü.
        if (Rx(t, @"^(sesi|ses) (a[çc]|y[üu]kselt|art[ıi]r|ykselt)\w*$").Success) return Volume("up");
        if (Rx(t, @"^(sesi|ses) (k[ıi]s|azalt|d[üu][şs][üu]r)\w*$").Success) return Volume("down");
        if (Rx(t, @"^(sesi kapat|sessize al|sustur|mute)\w*$").Success) return Volume("mute");
        if (Rx(t, @"^saat ka[çc]\w*$").Success) return TimeNow();
        if (Rx(t, @"^(bug[üu]n )?(g[üu]nlerden ne|tarih ne|bug[üu]n[üu]n tarihi|bug[üu]n ay[ıi]n ka[çc][ıi])\w*$").Success) return DateNow();
        // Both tests must pass: the text must start with a duration, and a trigger word must
        // appear anywhere in it. For example, "10 dakika sonra çayı hatırlat" matches, while "10
        // dakika" alone does not.
        if ((m = Rx(t, @"^(?<n>\d+(?:[.,]\d+)?)\s*(?<u>sn|saniye|dk|dakika|dakka|sa|saat)\w*\s*(sonra|i[çc]inde|l[ıi]k|lik)?\s*(?<rest>.*)$")).Success
            && Rx(t, @"hat[ıi]rlat|zamanlay[ıi]c[ıi]|alarm|kur|haber ver|s[öo]yle|uyand[ıi]r|[çc]a[ğg][ıi]r").Success)
        {
            // u is the unit word as captured, such as "sn", "dakka" or "saat".
            var u = m.Groups["u"].Value;
            // "sa" and "saat" also start with "s", so they are excluded from seconds and fall to
            // hours. For example, "2 saat" gives unit 3600, "dk" gives 60, and "saniye" gives 1.
            var unit = u.StartsWith("s") && u != "sa" && u != "saat" ? 1 : u.StartsWith("d") ? 60 : 3600;
            // Filler and trigger words are blanked out of the remainder, leaving only the subject.
            // For example, "çayı hatırlat" becomes "çayı" plus spaces, which Timer later
            // collapses.
            var what = Regex.Replace(m.Groups["rest"].Value, @"\b(bana|beni|hat[ıi]rlat\w*|zamanlay[ıi]c[ıi]\w*|alarm\w*|kur\w*|haber ver\w*|s[öo]yle\w*|diye|l[üu]tfen)\b", " ");
            return Timer(m.Groups["n"].Value, unit, what);
        }
        // An absolute-time reminder such as "saat 15:30 toplantı hatırlat" must end with hatırlat;
        // the words in between become the message.
        if ((m = Rx(t, @"^saat (?<h>\d{1,2})[:.](?<mi>\d{2})\w*\s*(?<rest>.*?)\s*hat[ıi]rlat\w*$")).Success)
            return RemindAt(m, Regex.Replace(m.Groups["rest"].Value, @"\b(bana|diye|l[üu]tfen)\b", " "));
        if (Rx(t, @"^(hesap makinesi\w*|hesap makinas[ıi]\w*|calculator)\s*(a[çc]|g[öo]ster|getir)?\w*$").Success) return new LocalReply(Tone("calc"), new List<string>(), Cmd: "calc");
        // There are two phrasings. In "dosya ara rapor" the query follows the command, and in
        // "rapor dosyasını bul" it comes first. "dosya bul" with nothing after it gives an empty
        // query.
        if ((m = Rx(t, @"^(dosya bul(ucu)?\w*|dosya ara)\s*(?<q>.*)$")).Success || (m = Rx(t, @"^(?<q>.+?)\s+(dosyas[ıi]n[ıi]|dosyay[ıi]|dosyalar[ıi]n[ıi])\s+(bul|ara)\w*$")).Success)
            return new LocalReply(Tone("find"), new List<string>(), Cmd: "find", Query: m.Groups["q"].Value.Trim());
        // Stop is tested before start because the start pattern's trailing \w* would also accept
        // "odak bitir".
        if (Rx(t, @"^(odak\w*|pomodoro\w*)\s*(bitir|durdur|kapat|sonlandır)\w*$").Success) return new LocalReply(Tone("focusStop"), new List<string>(), Cmd: "focus", Query: "stop");
        // The optional n group carries a minute count. For example, "45 dk odaklan" calls
        // Focus("45"), while plain "pomodoro" passes an empty string and Focus falls back to its
        // default.
        if ((m = Rx(t, @"^((?<n>\d{1,3})\s*(dk|dakika)\w*\s*)?(odaklan\w*|odak\s*(mod\w*)?\s*(a[çc]|ba[şs]lat)?\w*|pomodoro\s*(ba[şs]lat)?\w*)$")).Success) return Focus(m.Groups["n"].Value);
        // Only the first pattern can begin with "yarın", so t.StartsWith("yar") decides tomorrow;
        // the takvim and ajanda phrasings always mean today.
        if (Rx(t, @"^(bug[üu]n(k[üu])?|yar[ıi]n(ki)?)\s*(ne(ler)?\s*var|program\w*|takvim\w*|etkinlik\w*|toplant\w*)(\s*(ne|neler|var))?\s*\??$").Success
            || Rx(t, @"^(takvim\w*|ajandam|program[ıi]m)(\s*(ne|g[öo]ster|a[çc]|neler var))?\s*\??$").Success)
            return Agenda(t.StartsWith("yar"));
        // Composing is tested before the generic mail pattern, which would otherwise accept "mail
        // gönder"-like forms only partly; the compose reply carries Query "yeni".
        if (Rx(t, @"^(yeni\s+)?(e-?)?(mail|posta|e-?posta)\s+(yaz|g[öo]nder|at|olu[şs]tur)\w*$").Success) return new LocalReply(Tone("mailNew"), new List<string>(), Cmd: "mail", Query: "yeni", Note: "mail");
        if (Rx(t, @"^((e-?)?mail\w*|e-?posta\w*|gelen kutu\w*)\s*(a[çc]|g[öo]ster|getir|bak|oku|kontrol et)?\w*$").Success) return new LocalReply(Tone("mail"), new List<string>(), Cmd: "mail", Note: "mail");
        // A feature name followed by an open or show verb opens that feature. Query "on" is passed
        // only for an "aç" verb on the captions or fun feature; every other case passes null.
        if ((m = Rx(t, @"^(?<n>.+?)\s+(?<v>a[çc]|a[çc]ar m[ıi]s[ıi]n|a[çc]sana|a[çc]abilir misin|g[öo]ster|g[öo]sterir misin|g[öo]stersene|getir)\w*$")).Success
            && Features.Match(m.Groups["n"].Value, false) is { } mf)
            return FeatureReply(mf, m.Groups["v"].Value.StartsWith("a") && mf.Id is "captions" or "fun" ? "on" : null);
        // Both folder phrasings pass the name through StripSuffix before OpenFolder.
        if ((m = Rx(t, @"^(?<n>.+?)\s*(klas[öo]r[üu]n[üu]|klas[öo]r[üu]|klas[öo]r)\s*(a[çc]|g[öo]ster)\w*$")).Success
            || (m = Rx(t, @"^(?<n>belgeler|indirilenler|masa[üu]st[üu]|resimler|m[üu]zik|videolar)\w*\s*(a[çc]|g[öo]ster)\w*$")).Success)
            return OpenFolder(StripSuffix(m.Groups["n"].Value));
        // "Bluetooth ayarlarını aç" — known page names must not fall through to OpenByName (it could
        // match apps like Bluesky); unknown page names still fall through.
        if ((m = Rx(t, @"^(windows\s+)?(?<n>.*?)\s*ayar(lar)?\w*\s*(sayfas\w*)?\s*(a[çc]|g[öo]ster|getir)?\w*$")).Success
            && OpenSettings(m.Groups["n"].Value.Replace("windows", "").Trim()) is { } settingsReply)
            return settingsReply;
        // Asking for the assistant's own website is matched before the generic opener, so "kendi
        // siteni aç" never reaches OpenByName.
        if (Rx(t, @"^(kendi|senin|welvavel'?[iı]n|heydave)\s+(web\s*)?(site|sayfa|internet sitesi)\w*\s*(a[çc]|g[öo]ster|getir|gir)\w*").Success) return OpenOwnSite();
        // This is the generic "X aç / başlat / çalıştır" catch-all, so it has to stay last.
        if ((m = Rx(t, @"^(?<n>.+?)\s*(uygulamas[ıi]n[ıi]|sitesini|program[ıi]n[ıi])?\s+(a[çc]|a[çc]ar m[ıi]s[ıi]n|a[çc]sana|a[çc]abilir misin|a[çc] bakal[ıi]m|ba[şs]lat|[çc]al[ıi][şs]t[ıi]r|gir)\w*$")).Success)
        {
            // StripSuffix is applied to the captured name before it is looked up.
            var target = StripSuffix(m.Groups["n"].Value);
            // A target starting with müzik or şarkı (for example "şarkı çal", which the music
            // patterns miss) returns null instead of being opened as an app. That lets TryLocal
            // try the other language set.
            if (target.Length == 0 || Rx(target, @"^(m[üu]zik|[şs]ark[ıi])").Success) return null;
            return OpenByName(target);
        }
        // No Turkish pattern matched, so TryLocal may still try the English set.
        return null;
    }

    // English equivalents: polite openers ("open me", "show X", "switch X on"), native phrasings
    // ("turn it down", "set a timer", "what's on today").
    LocalReply? TryEnglish(string t)
    {
        // As in the Turkish set, m is reused by each pattern with named groups.
        Match m;
        // Either a leading verb or a trailing on or off is required, so a bare "dnd" does not
        // toggle anything.
        if ((m = Rx(t, @"^(?<v>turn on|turn off|switch on|switch off|enable|disable|start|stop|end)? ?(do not disturb|dnd|quiet mode)( mode)?(?<w> on| off)?$")).Success
            && (m.Groups["v"].Success || m.Groups["w"].Success))
            return Dnd(m.Groups["v"].Value is "turn on" or "switch on" or "enable" or "start" || m.Groups["w"].Value == " on");
        // The own-site request is matched before the music and generic open patterns.
        if (Rx(t, @"^(open|show|go to)( me)? (your|welvavel'?s)( own)? (web ?site|site|home ?page|page)$").Success) return OpenOwnSite();
        // Bare "stop" is treated as pausing the music.
        if (Rx(t, @"^(pause|stop)( (the )?(music|song|track|spotify|playback))?$").Success) return Music("pause");
        if (Rx(t, @"^(play|resume|continue|unpause)( (the )?(music|song|track|playback))?$").Success) return Music("play");
        // "play next song" is caught here before the play pattern could misread it.
        if (Rx(t, @"^(next|skip)( (the )?(song|track|one))?$|^(play )?(the )?next (song|track)$").Success) return Music("next");
        if (Rx(t, @"^(previous|prev|go back)( (song|track))?$|^(play )?(the )?(previous|last) (song|track)$").Success) return Music("prev");
        if (Rx(t, @"^(turn |toggle )?shuffle( (on|off|mode))?$").Success) return Music("shuffle");
        // Three phrasings ask what is playing, and all of them go to NowPlaying.
        if (Rx(t, @"^(what'?s|what is) (playing|this song|the song|this track)( now| right now)?$|^(what|which) song is (this|playing)$|^what am i listening to$").Success) return NowPlaying();
        if (Rx(t, @"^(turn (the )?(volume|sound) up|turn it up|volume up|louder)$").Success) return Volume("up");
        if (Rx(t, @"^(turn (the )?(volume|sound) down|turn it down|volume down|quieter)$").Success) return Volume("down");
        // Both "mute" and "unmute" send the same toggle key.
        if (Rx(t, @"^(mute|unmute)( (the )?(sound|volume|audio))?$").Success) return Volume("mute");
        // Bare "time" also counts as asking for the current time.
        if (Rx(t, @"^(what time is it|what'?s the time|time|current time)( now)?$").Success) return TimeNow();
        if (Rx(t, @"^(what'?s |what is )?(today'?s date|the date( today)?|date today)$|^what day is (it|today)$").Success) return DateNow();
        // This cheap keyword check gates the long timer and reminder regexes; without one of these
        // words, neither is tried.
        if (Rx(t, @"remind|timer|alarm|wake me|tell me").Success)
        {
            // The first form puts the number first, as in "set a timer for 5 minutes to stretch".
            // The second puts the subject first, as in "remind me to call in 2 hours".
            if ((m = Rx(t, @"^(remind me|set (a |an )?(timer|reminder|alarm)|start (a )?timer|timer|reminder|alarm)?\s*(for|in)?\s*(?<n>\d+(?:[.,]\d+)?)\s*(?<u>seconds?|secs?|s|minutes?|mins?|m|hours?|hrs?|h)\b\s*(timer|reminder|alarm)?\s*(from now)?\s*(to |that |about |for )?(?<rest>.*)$")).Success
                || (m = Rx(t, @"^remind me (to |about |that )?(?<rest>.+?) in (?<n>\d+(?:[.,]\d+)?)\s*(?<u>seconds?|secs?|s|minutes?|mins?|m|hours?|hrs?|h)$")).Success)
            {
                var u = m.Groups["u"].Value;
                // Units starting with "s" are seconds and units starting with "m" (m, min,
                // minutes) are minutes; h, hrs and hours are hours. For example, "90 seconds"
                // gives 90 × 1.
                var unit = u.StartsWith("s") ? 1 : u.StartsWith("m") ? 60 : 3600;
                return Timer(m.Groups["n"].Value, unit, Regex.Replace(m.Groups["rest"].Value, @"\b(remind me|please)\b", " "));
            }
            // These are clock-time forms such as "at 7:05 to call home" or "remind me to stretch
            // at 18:30".
            if ((m = Rx(t, @"^(remind me )?at (?<h>\d{1,2})[:.](?<mi>\d{2})\s*(to |about |that )?(?<rest>.*?)$")).Success
                || (m = Rx(t, @"^remind me (to |about |that )?(?<rest>.+?) at (?<h>\d{1,2})[:.](?<mi>\d{2})$")).Success)
                return RemindAt(m, Regex.Replace(m.Groups["rest"].Value, @"\b(remind me|please)\b", " "));
        }
        // The calculator command carries no query.
        if (Rx(t, @"^((open|show|start) )?(the )?calculator$").Success) return new LocalReply(Tone("calc"), new List<string>(), Cmd: "calc");
        // The file finder opens with an empty query.
        if (Rx(t, @"^((open|show) )?(the )?file finder$").Success) return new LocalReply(Tone("find"), new List<string>(), Cmd: "find", Query: "");
        // The second pattern needs a known file extension at the end. For example, "find the
        // report pdf" gives the query "report pdf".
        if ((m = Rx(t, @"^(find|search for|search|look for|locate) (the |my |a )?(files?|folders?|documents?)( named| called)? (?<q>.+)$")).Success
            || (m = Rx(t, @"^(find|locate) (the |my )?(?<q>.+ (pdf|docx?|xlsx?|pptx?|txt|csv|png|jpe?g|gif|zip|rar|mp[34]|mov|psd|exe))$")).Success)
            return new LocalReply(Tone("find"), new List<string>(), Cmd: "find", Query: m.Groups["q"].Value.Trim());
        // Stop is checked before start so that "stop focus" never reaches the start patterns.
        if (Rx(t, @"^(stop|end|finish|quit) (the )?(focus( mode| session)?|pomodoro)$|^(focus( mode)?|pomodoro) (off|stop)$").Success) return new LocalReply(Tone("focusStop"), new List<string>(), Cmd: "focus", Query: "stop");
        // The n group appears in two alternatives. For example, "let's focus for 50 minutes" gives
        // "50", and "start a pomodoro" gives an empty string.
        if ((m = Rx(t, @"^(start |begin )?(a )?(focus( mode| session)?|pomodoro)( (on|start))?$|^(let'?s )?(focus|concentrate)( for (?<n>\d{1,3}) ?(min|mins|minutes?))?$|^(?<n>\d{1,3}) ?(min|minute)s? (of )?focus( session)?$")).Success)
            return Focus(m.Groups["n"].Value);
        // Tomorrow is chosen only when the word "tomorrow" appears anywhere; every other phrasing
        // means today.
        if (Rx(t, @"^(what'?s|what is|what do i have|anything)( on| in)?( my)? (calendar|schedule|agenda|plan)( for)?( (today|tomorrow))?$").Success
            || Rx(t, @"^(what'?s|what is|what do i have|anything)( on| planned)?( for)? (today|tomorrow)$").Success
            || Rx(t, @"^((show|open) )?(my )?(calendar|schedule|agenda)( (for )?(today|tomorrow))?$").Success
            || Rx(t, @"^(today|tomorrow)'?s? (schedule|events|meetings|calendar|agenda|plan)$").Success)
            return Agenda(t.Contains("tomorrow"));
        // Composing is tested before the inbox pattern and sends Query "yeni", the same as the
        // Turkish path.
        if (Rx(t, @"^((write|compose|send|draft|new) )(an? |new )?(e-?mail|mail|message)$").Success) return new LocalReply(Tone("mailNew"), new List<string>(), Cmd: "mail", Query: "yeni", Note: "mail");
        // Opening the inbox sends Cmd "mail" with no query.
        if (Rx(t, @"^((open|show|check|read) )?(my )?(e-?mails?|mails?|inbox)$").Success) return new LocalReply(Tone("mail"), new List<string>(), Cmd: "mail", Note: "mail");
        // A feature name opens its panel.
        if ((m = Rx(t, @"^(show me|open|show|bring up|go to)( (my|the|your|welvavel'?s))* (?<n>.+?)( panel| window| page| tab)?$")).Success
            && Features.Match(m.Groups["n"].Value, true) is { } feature)
            return FeatureReply(feature);
        // Common folders are tried first. For example, "open my downloads" gives "downloads", and
        // "open the project folder" gives "project".
        if ((m = Rx(t, @"^(open|show) (my |the )?(?<n>documents|downloads|desktop|pictures|music|videos)( folder)?$")).Success
            || (m = Rx(t, @"^(open|show) (my |the )?(?<n>.+?) folder$")).Success) return OpenFolder(m.Groups["n"].Value.Trim());
        // "open the bluetooth settings": known page names always mean the page,
        // anything else falls through to OpenByName.
        if ((m = Rx(t, @"^((open|show|go to) )?(the )?(windows )?(?<n>.*?) ?settings( page)?$")).Success
            && OpenSettings(m.Groups["n"].Value.Trim()) is { } settingsReply)
            return settingsReply;
        // The generic English opener is last; a trailing " app", " website" or " site" is dropped
        // from the name.
        if ((m = Rx(t, @"^(open|launch|start|run|go to)\s+(the )?(?<n>.+?)( app| website| site)?$")).Success)
        {
            var target = m.Groups["n"].Value.Trim();
            // A bare "music" or "song" target returns null instead of searching for an app by that
            // name.
            if (target.Length == 0 || Rx(target, @"^(music|song)$").Success) return null;
            return OpenByName(target);
        }
        return null;
    }

    /// <summary>
    /// The reply's Cmd is the feature's Id, which hands the panel opening to the caller, and the
    /// text is built from the feature's display name.
    /// </summary>
    static LocalReply FeatureReply(Features.Feature f, string? query = null) =>
        new(Tone("open", Features.Name(f)), new List<string>(), Cmd: f.Id, Query: query);

    /// <summary>
    /// The change is applied before the reply is built, so the reply reports a state that has
    /// already been set.
    /// </summary>
    LocalReply Dnd(bool on)
    {
        // The on or off value has already been decided by the caller's pattern match.
        SetDnd(on);
        // The Say key is dndOn or dndOff, with a short status line in the UI language.
        return Say(on ? "dndOn" : "dndOff",
            on ? L.T("🌙 rahatsız etmeyin açık", "🌙 do not disturb on") : L.T("☀ rahatsız etmeyin kapalı", "☀ do not disturb off"));
    }

    /// <summary>
    /// The action string serves both as the media command and as the Say key. Any action not
    /// listed, in practice "shuffle", gets the shuffle text.
    /// </summary>
    LocalReply Music(string action)
    {
        // The media command is sent before the reply is built, so the reply reflects the request
        // rather than confirmed playback.
        media.Control(action);
        return Say(action, action switch
        {
            "pause" => L.T("♪ duraklatıldı", "♪ paused"),
            "play" => L.T("♪ çalıyor", "♪ playing"),
            "next" => L.T("♪ sonraki şarkı", "♪ next song"),
            "prev" => L.T("♪ önceki şarkı", "♪ previous song"),
            _ => L.T("♪ karıştırma", "♪ shuffle"),
        });
    }

    /// <summary>
    /// The title is required. The artist is added after " — " only when it is present, and a paused
    /// marker is added when the media is not playing.
    /// </summary>
    LocalReply NowPlaying()
    {
        // The current media state is read once and reused for every check below.
        var s = media.Current;
        // paused/stopped still counts — the orb still reads out what was last playing
        if (s.Available && s.Title.Length > 0)
            return new LocalReply(Tone("nowPlaying", s.Title + (s.Artist.Length > 0 ? " — " + s.Artist : "")) + (s.Playing ? "" : L.T(" (duraklatılmış)", " (paused)")), new List<string>());
        // With no media available or no title, the reply says that nothing is playing.
        return new LocalReply(Tone("nothingPlaying"), new List<string>());
    }

    LocalReply Volume(string how)
    {
        // Up and down each send five key presses per request, to make a noticeable step. Mute
        // sends one press, which toggles, so the reply cannot know which way it went.
        if (how == "up") for (var i = 0; i < 5; i++) Native.Key(0xAF);      // VK_VOLUME_UP
        else if (how == "down") for (var i = 0; i < 5; i++) Native.Key(0xAE); // VK_VOLUME_DOWN
        else Native.Key(0xAD);                                            // VK_VOLUME_MUTE (toggle)
        // The Say key is built from the action: "up" gives "volUp", "down" gives "volDown", and
        // anything else gives "mute".
        return Say(how is "up" or "down" ? "vol" + char.ToUpper(how[0]) + how[1..] : "mute", how switch
        {
            "up" => L.T("🔊 ses açıldı", "🔊 volume up"),
            "down" => L.T("🔉 ses kısıldı", "🔉 volume down"),
            _ => L.T("🔇 ses kapatıldı / açıldı", "🔇 muted / unmuted"),
        });
    }

    /// <summary>
    /// English uses the culture's short time pattern, and Turkish always uses a 24-hour HH:mm.
    /// </summary>
    LocalReply TimeNow() => new(Tone("time", DateTime.Now.ToString(L.En ? "t" : "HH:mm", L.Culture)), new List<string>());
    /// <summary>
    /// English uses the long date pattern, and Turkish uses a day, month name, year and weekday
    /// format.
    /// </summary>
    LocalReply DateNow() => new(Tone("date", DateTime.Now.ToString(L.En ? "D" : "d MMMM yyyy, dddd", L.Culture)), new List<string>());

    /// <summary>
    /// Returns null when the duration is outside the allowed range, which lets the caller treat the
    /// turn as unhandled.
    /// </summary>
    LocalReply? Timer(string number, int unit, string message)
    {
        // A decimal comma is accepted. For example, "1,5" with unit 3600 gives 5400 seconds. The
        // regexes only pass digits, so the parse does not see other text.
        var seconds = double.Parse(number.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture) * unit;
        // The range is more than zero and at most seven days (604800 seconds). For example, "0 dk"
        // or "200 saat" returns null.
        if (seconds <= 0 || seconds > 7 * 86400) return null;
        // A message shorter than two characters after collapsing whitespace is replaced by the
        // default "time's up" text.
        var clean = Regex.Replace(message, @"\s+", " ").Trim();
        hub.AddReminder(Time.Now + (long)seconds, clean.Length > 1 ? Capital(clean) : L.T("Süre doldu!", "Time's up!"));
        // The display unit is seconds below 60 and minutes below 3600, otherwise hours to one
        // decimal. Math.Round rounds halves to even, so 90 seconds gives 1.5, which shows as "2
        // minutes", and 150 seconds shows as "2 minutes".
        var s = seconds < 60 ? L.T($"{Math.Round(seconds)} saniye", $"{Math.Round(seconds)} seconds")
            : seconds < 3600 ? L.T($"{Math.Round(seconds / 60)} dakika", $"{Math.Round(seconds / 60)} minutes")
            : L.T($"{Math.Round(seconds / 3600, 1)} saat", $"{Math.Round(seconds / 3600, 1)} hours");
        // The rounded duration text is also passed as the note.
        return Say("timer", L.T("⏱ " + s + " sonra hatırlatacağım", "⏱ reminder in " + s), note: s);
    }

    /// <summary>"saat 15:30 toplantı var hatırlat" — today, or tomorrow when that time has passed.</summary>
    LocalReply? RemindAt(Match m, string message)
    {
        // The regex guarantees one or two digits for the hour and two for the minute, so int.Parse
        // cannot fail here.
        var hour = int.Parse(m.Groups["h"].Value); var minute = int.Parse(m.Groups["mi"].Value);
        // The regex still allows values such as 25:70, which are rejected here with null.
        if (hour > 23 || minute > 59) return null;
        var due = DateTime.Today.AddHours(hour).AddMinutes(minute);
        // A time at or before now moves to tomorrow. For example, asking for 15:30 at 16:00
        // schedules the next day's 15:30.
        if (due <= DateTime.Now) due = due.AddDays(1);
        // Whitespace left by the removed filler words is collapsed before the length check.
        var clean = Regex.Replace(message, @"\s+", " ").Trim();
        // DateTimeOffset reads the local DateTime with the local offset, so the reminder is stored
        // as Unix seconds for that local moment.
        hub.AddReminder(new DateTimeOffset(due).ToUnixTimeSeconds(), clean.Length > 1 ? Capital(clean) : L.T("Hatırlatma", "Reminder"));
        // The confirmation uses the same time format as TimeNow.
        var when = due.ToString(L.En ? "t" : "HH:mm", L.Culture);
        return Say("timerAt", L.T("⏰ " + when + " için kuruldu", "⏰ set for " + when), note: when);
    }

    LocalReply Focus(string? minutes)
    {
        // An empty or unparsable count gives 25 minutes; others are clamped to 1 to 240, so "0"
        // becomes 1 and "300" becomes 240.
        var m = int.TryParse(minutes, out var n) ? Math.Clamp(n, 1, 240) : 25;
        // The minutes travel to the caller in the query, as in "start:45".
        return new LocalReply(Tone("focus", m.ToString()), new List<string>(), Cmd: "focus", Query: $"start:{m}");
    }

    LocalReply Agenda(bool tomorrow)
    {
        // Without premium, the reply text is empty and only the "calendar" note is set.
        if (!Premium.Active) return new LocalReply("", new List<string>(), Note: "calendar");
        // With no feeds configured, the reply points to the calendar section of settings.
        if (!calendar.HasFeeds) return new LocalReply(Tone("calendarNone"), new List<string>(), Cmd: "settings", Query: "calendar");
        var day = DateTime.Today.AddDays(tomorrow ? 1 : 0);
        // For today, timed events that have already ended are dropped and all-day events are kept;
        // for tomorrow, every event is kept.
        var list = calendar.Day(day).Where(e => tomorrow || e.AllDay || e.End > DateTime.Now).ToList();
        // An empty list gives a "nothing on" reply for the chosen day.
        if (list.Count == 0) return new LocalReply(Tone("calendarEmpty", tomorrow ? L.T("Yarın", "tomorrow") : L.T("Bugün", "today")), new List<string>());
        // English adds "s" unless there is exactly one event.
        var head = L.T($"{(tomorrow ? "Yarın" : "Bugün")} {list.Count} etkinlik var:",
            $"{(tomorrow ? "Tomorrow" : "Today")} you have {list.Count} event{(list.Count == 1 ? "" : "s")}:");
        return new LocalReply(head + "\n" + string.Join("\n", list.Select(e => "- " + CalendarHub.Line(e))), new List<string>());
    }

    LocalReply OpenFolder(string name)
    {
        // A name that maps to a known folder key is looked up as that key; otherwise the raw name
        // is used.
        var known = KnownFolder(KnownFolderKey(name) ?? name);
        // The known path is used only if it exists on disk; otherwise the name is searched with
        // files.FindFolder.
        var path = known != null && Directory.Exists(known) ? known : files.FindFolder(name);
        // When no folder is found, the reply carries a not-found message and an error line in its
        // list.
        if (path == null) return new LocalReply(Tone("folderNotFound", name), new List<string> { L.T("✗ \"" + name + "\" klasörü bulunamadı", "✗ folder \"" + name + "\" not found") });
        Process.Start("explorer.exe", $"\"{path}\"");
        // Trailing backslashes are trimmed so that GetFileName returns the last folder name
        // instead of an empty string.
        var shown = Path.GetFileName(path.TrimEnd('\\'));
        return Say("folder", L.T("✓ " + shown + " açıldı", "✓ " + shown + " opened"), shown);
    }

    /// <summary>Open a Settings page by keyword, or Settings itself when there is no keyword.</summary>
    LocalReply? OpenSettings(string key)
    {
        // A null page means an unknown keyword and makes the method return null; an empty page
        // opens the Settings home.
        var page = SettingsPage(key);
        if (page == null) return null;
        // The page is opened as an ms-settings: URI, which needs shell execute.
        Process.Start(new ProcessStartInfo("ms-settings:" + page) { UseShellExecute = true });
        // The reply names the page when there is one, and the note is a capitalized label built
        // from the key.
        return Say("settings",
            page.Length == 0 ? L.T("✓ Ayarlar açıldı", "✓ Settings opened")
            :                  L.T("✓ Ayarlar › " + page + " açıldı", "✓ Settings › " + page + " opened"),
            key.Length == 0 ? L.T("Ayarlar", "Settings") : L.T(Capital(key) + " ayarları", Capital(key) + " settings"));
    }

    /// <summary>Open a program or site by name, else a Settings page.</summary>
    LocalReply OpenByName(string name)
    {
        // A runnable program that happens to have a settings page ("defender") is the program, not
        // the page — the settings menu only wins for genuinely program-less keywords like "display".
        if (Apps.LooksLikeProgram(name)) return OpenProgram(name);

        // Program-like names have already returned through OpenProgram. Site names are looked up
        // with their spaces removed.
        var hasSite = Sites.TryGetValue(name.Replace(" ", ""), out var url);
        // "spotify"/"incywincy" are installed programs — prefer those even when shell: can also reach them.
        if (!hasSite || AppFirst.Contains(name.Replace(" ", "")))
        if (Apps.FindByName(name) is { } app)
        {
            // The app is started with an empty argument string.
            Apps.Open(app.path, "");
            return Say("open", L.T("✓ " + app.name + " açıldı", "✓ " + app.name + " opened"), app.name);
        }
        // The mapped site is opened only if no installed app was found or tried.
        if (url != null)
        {
            // The site is opened externally, and the confirmation shows its host.
            OpenExternal(url);
            return Say("open", L.T("✓ " + new Uri(url).Host + " açıldı", "✓ " + new Uri(url).Host + " opened"), Capital(name));
        }
        // A domain-like name such as "example.com/docs" is opened as https even though it is not
        // in the site list.
        if (Rx(name, @"^[a-z0-9-]+(\.[a-z0-9-]+)+(/\S*)?$").Success)
        {
            var l = "https://" + name; OpenExternal(l);
            return Say("open", L.T("✓ " + name + " açıldı", "✓ " + name + " opened"), name);
        }
        // Only a non-empty page counts, so a name that would only reach the Settings home falls
        // through to not found.
        if (SettingsPage(name) is { Length: > 0 } && OpenSettings(name) is { } setting)
            return setting;
        // As the last resort, the reply carries an error line and the name as its final argument.
        return new LocalReply(Tone("appNotFound", name), new List<string> { L.T("✗ \"" + name + "\" bulunamadı", "✗ \"" + name + "\" not found") }, null, null, null, name);
    }
}
