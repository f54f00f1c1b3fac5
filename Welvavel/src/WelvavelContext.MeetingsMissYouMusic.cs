/*
 * Handles several assistant features that share the `meet` session, the settings store and the
 * current media state. Meeting notes can be moved between folders, questioned through the AI,
 * turned into to-do items and saved when the app closes, and two helpers measure audio loudness
 * and pick quiet cut points. The "miss you" greeting runs on a timer: Touch clears `NextMissYou`,
 * a later CheckMissYou call sets a randomized deadline, and a call after that deadline sends a
 * line chosen by personality and closeness. The music helpers open a song on the platform of the
 * app now playing and search Spotify first, then the iTunes catalog.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    // ------------------------------------------------------------- meetings

    /// <summary>Bir toplantı notunu başka klasöre taşı. Ana klasör (boş kimlik) her zaman var.</summary>
    private object MeetMove(string id, string folder)
    {
        // An empty folder id means the root folder and is always accepted. Any other id must match
        // an existing folder, or the move is refused before the note is touched.
        if (folder.Length > 0 && MeetStore.Folders().All(f => f.Id != folder)) throw new Exception(L.T("Klasör bulunamadı.", "Folder not found."));
        MeetStore.Update(id, n => n.Folder = folder);
        // The field is read once into a local so that the check and the edits below act on the
        // same session object.
        var m = meet;
        // If the live meeting view shows this note, its cached folder data must follow the move.
        // Otherwise MeetState would report the old folder.
        if (m is not null && m.NoteId == id)
        {
            // A manual move replaces any pending folder suggestion, so the suggestion and "new
            // folder" flag are cleared.
            m.SuggestId = ""; m.SuggestName = ""; m.FolderNew = false;
            // For the root folder no entry matches, so the name falls back to an empty string.
            m.FolderId = folder; m.FolderName = MeetStore.Folders().FirstOrDefault(f => f.Id == folder)?.Name ?? "";
        }
        return MeetState();
    }

    /// <summary>Toplantı notuna soru sor: özet ve döküm (uzunsa soruyla ilgili kısımlar) yapay zekaya verilir,
    /// bu toplantı hakkındaki son sorular ve cevaplar da eklenir.</summary>
    private async Task<object> MeetAskAsync(string id, string question, System.Text.Json.JsonElement history)
    {
        if (!Premium.Active) throw new InvalidOperationException(L.T("Toplantı notları Welvavel Premium'da.", "Meeting notes are part of Welvavel Premium."));
        var note = MeetStore.Get(id) ?? throw new Exception(L.T("Toplantı notu bulunamadı.", "Meeting note not found."));
        question = question.Trim();
        if (question.Length == 0) throw new Exception(L.T("Soru boş.", "The question is empty."));
        // The transcript budget is 14000 for a local Ollama provider and 150000 for any other
        // provider. A larger budget lets more of the raw transcript through.
        var budget = Premium.Provider == "ollama" ? 14000 : 150000;
        var transcript = MeetStore.Transcript(note, question, budget);
        // The transcript counts as trimmed when it is under 90% of the raw line text. For example,
        // 20000 characters of lines and a 15000-character transcript gives 15000 < 18000, so
        // trimmed is true. The prompt then tells the model that skipped parts are marked with an
        // ellipsis.
        var trimmed = transcript.Length < note.Lines.Sum(l => l.Text.Length) * 0.9;
        // Sohbet hafızası: bu toplantı hakkındaki son konuşmalar (her soruda baştan anlatmak zorunda kalmasın).
        var hist = new System.Text.StringBuilder();
        // Only the last six history entries are used, which keeps the prompt size bounded however
        // long the client-side conversation grows.
        foreach (var h in AiCatalog.EnumerateArrayOrEmpty(history).TakeLast(6))
        {
            var q = Json.Str(h, "q").Trim();
            // Entries without a question are skipped entirely.
            if (q is null || q.Length == 0) continue;
            var a = Json.Str(h, "a").Trim();
            // An entry without an answer adds nothing. Answers longer than 1500 characters are cut
            // to 1500 plus "…", so one long earlier reply cannot crowd out the transcript.
            if (a is not null && a.Length > 0) hist.AppendLine($"Kullanıcı: {q}").AppendLine($"Welvavel: {(a.Length > 1500 ? a[..1500] + "…" : a)}");
        }
        // The instructions are in Turkish but ask the model to reply in the language of the
        // question, to use only this meeting, and to cite times as [mm:ss]. The meeting header
        // leaves out an empty title or app name.
        var prompt =
            "Aşağıda kullanıcının Welvavel ile kaydettiği bir toplantının özeti ve yazıya dökülmüş dökümü var (konuşmacılar ayrılmamış, yazıya dökmede hatalar olabilir). "
          + "Kullanıcının sorusunu yalnızca bu toplantıya dayanarak cevapla; toplantıda geçmeyen bir şeyi uydurma, geçmiyorsa bunu söyle. "
          + "Yeri belliyse zamanını [dd:ss] biçiminde belirt. Kısa ve net yaz; gerekirse kısa madde listesi kullan. Cevabı sorunun yazıldığı dilde yaz.\n\n"
          + $"--- TOPLANTI: {(note.Title.Length > 0 ? note.Title + " · " : "")}{MeetStore.DateOf(note)} · {note.Minutes} dk{(note.App.Length > 0 ? " · " + note.App : "")} ---"
          + (note.Summary.Length > 0 ? "\nÖzet:\n" + note.Summary : "")
          + (trimmed ? "\n\nDöküm (uzun olduğu için soruyla ilgili kısımlar; atlanan yerler …):\n" : "\n\nDöküm:\n") + transcript
          + "\n--- SON ---\n\n"
          + (hist.Length > 0 ? "Önceki sorular ve cevapların:\n" + hist + "\n" : "")
          + "Soru: " + question;
        // The log records only the transcript length and whether it was trimmed, not the question
        // itself.
        Log.Write("toplantı notları", $"soru soruldu ({transcript.Length} harf döküm{(trimmed ? ", ilgili kısımlar" : "")})");
        // The whole prompt goes out as a single request with an empty second argument, and the
        // reply is trimmed before it is returned as `answer`.
        return new { answer = (await OneShotAsync(prompt, "")).Trim() };
    }

    /// <summary>Toplantı notu biçiminde zaman damgası.</summary>
    private static string MeetStamp(double sec) => MeetStore.Stamp(sec);
    /// <summary>Dil kodunun Türkçe adı (bilinmeyen kod → İngilizce).</summary>
    private static string LangName(string code) => code switch
    {
        "tr" => "Türkçe", "en" => "İngilizce", "de" => "Almanca", "fr" => "Fransızca", "es" => "İspanyolca",
        "pt" => "Portekizce", "nl" => "Felemenkçe", "ru" => "Rusça", "ja" => "Japonca", "ko" => "Korece", "zh" => "Çince", _ => "İngilizce"
    };
    /// <summary>Ses parçasının RMS gücü.</summary>
    private static double Rms(float[] x)
    {
        // Worked example: samples 0.6 and -0.8 give sqrt((0.36 + 0.64) / 2) ≈ 0.707.
        double s = 0; foreach (var v in x) s += v * v;
        // An empty array returns 0 instead of dividing by zero.
        return x.Length == 0 ? 0 : Math.Sqrt(s / x.Length);
    }
    /// <summary>Aralıktaki en sessiz pencerenin ortası: kesim noktası konuşmanın arasına denk gelsin.</summary>
    private static int QuietCut(List<float> pcm, int from, int to)
    {
        // If the range is shorter than one 4000-sample window, the loop never runs and `to` is
        // returned unchanged.
        int best = to; double bestE = double.MaxValue;
        // Windows are 4000 samples long and start every 800 samples. For from=0 and to=10000, they
        // start at 0, 800, …, 5600, because 6400 + 4000 would pass `to`.
        for (int s = from; s + 4000 <= to; s += 800)
        {
            // Only every fourth sample is squared, which is a cheaper estimate of the window's
            // energy.
            double e = 0; for (int i = s; i < s + 4000; i += 4) e += pcm[i] * pcm[i];
            // The comparison is strict, so on equal energy the earliest window wins. The cut is
            // placed at the window centre, s + 2000.
            if (e < bestE) { bestE = e; best = s + 2000; }
        }
        return best;
    }
    /// <summary>Özetteki yapılacakları (en çok 20) Yapılacaklar'a ekler; eklenen sayısını döner.</summary>
    private object MeetTodos(IEnumerable<string> items)
    {
        var n = 0;
        // Items are trimmed, blanks are dropped, and at most 20 are taken, so the count returned
        // never exceeds 20.
        foreach (var raw in items.Select(x => x.Trim()).Where(x => x.Length > 0).Take(20))
        {
            var (task, owner, due) = Todos.Parse(raw);
            // If parsing yields an empty task, the raw line is kept as the task text so the item
            // is not lost.
            Todos.Add(task.Length > 0 ? task : raw, owner, due);
            n++;
        }
        return new { count = n };
    }
    /// <summary>Uygulama kapanırken: süren kaydı durdur, satırlar varsa notu kaydet.</summary>
    private void MeetShutdown()
    {
        var m = meet;
        // Nothing happens unless a session is recording or finishing. Idle or already-saved
        // sessions are left alone.
        if (m is not { State: "recording" or "finishing" }) return;
        // Both capture sources are disposed before saving, so no more lines arrive while the note
        // is written.
        m.Sys?.Dispose(); m.Mic?.Dispose();
        // A note is saved only if it has lines and no note id yet, which avoids a second copy.
        // Save errors are swallowed so shutdown still finishes.
        if (m.Lines.Count > 0 && m.NoteId.Length == 0) try { SaveMeetNote(m); } catch { }
    }
    /// <summary>Kullanıcı etkileşimini kaydet; özlem sayacını sıfırla.</summary>
    private void Touch(bool chat)
    {
        var now = Time.Now;
        SettingsStore.Update(s =>
        {
            // FirstSeen is set only on the first touch and then stays fixed. Closeness measures
            // days from it.
            if (s.FirstSeen == 0) s.FirstSeen = now;
            // Only chat interactions raise the count used for closeness. Other touches just
            // refresh LastInteraction.
            if (chat) s.Interactions++;
            s.LastInteraction = now;
            s.NextMissYou = 0; // kullanıcı geldi — açık sayaç artık geçerli değil
        });
    }

    /// <summary>Yakınlık düzeyi: 0 yabancı · 1 yakın (≥3 gün · ≥15 etkileşim) · 2 çok yakın (≥30 gün · ≥150).</summary>
    private static int Closeness(WelvavelSettings s)
    {
        // Times are in seconds, as the 86400 divisor implies. A FirstSeen of 0 counts as zero
        // days.
        var d = s.FirstSeen == 0 ? 0 : (Time.Now - s.FirstSeen) / 86400.0;
        // Both thresholds must hold at each level. For example, 45 days with 100 interactions
        // gives 1, because 2 also needs at least 150 interactions. Ten days with 10 interactions
        // gives 0.
        if (d >= 3 && s.Interactions >= 15) return d >= 30 && s.Interactions >= 150 ? 2 : 1;
        return 0;
    }

    /// <summary>Kullanıcı bir süredir etkileşmediyse (gündüz, bilgisayar başındayken) özlem selamı gönder.</summary>
    private void CheckMissYou()
    {
        // One settings snapshot is read here and used for every check below. Later changes go
        // through Update.
        var s = SettingsStore.Current;
        // No greeting is sent when the feature is off, do-not-disturb is on, or an app is
        // fullscreen.
        if (!s.MissYou || s.Dnd || Dock.Fullscreen)
            return;
        var hour = DateTime.Now.Hour;
        // Greetings are sent only between 09:00 and 22:59 local time.
        if (hour is < 9 or >= 23)
            return;
        if (Native.IdleTime > TimeSpan.FromMinutes(2))
            return; // kullanıcı yokken bekler
        var now = Time.Now;
        // Before first contact, Touch sets FirstSeen and returns. The next call then starts the
        // timer.
        if (s.FirstSeen == 0) { Touch(false); return; } // tanışmadan sayaç çalışmaz
        if (s.NextMissYou == 0)
        {
            // sayacı son etkileşimden ya da son selamdan (hangisi sonraysa) başlat
            var from = Math.Max(s.LastInteraction, s.LastMissYou);
            if (from == 0) from = now;
            // The interval is clamped to 1–48 hours and scaled by a random factor of 0.8–1.2. For
            // MissYouHours=4, the gap is 14400 s × factor, so 11520–17280 s. If `from` is old, the
            // deadline may already be past, and the greeting then fires on the next eligible call.
            var gap = Math.Clamp(s.MissYouHours, 1, 48) * 3600 * (0.8 + Random.Shared.NextDouble() * 0.4);
            SettingsStore.Update(x => x.NextMissYou = from + (long)gap);
            // Scheduling and firing never happen on the same call.
            return;
        }
        if (now < s.NextMissYou)
            return;
        var (title, body) = MissYouLine(s);
        // Clearing NextMissYou makes the next call schedule a fresh deadline from this greeting's
        // time. The title is stored so the next pick can avoid it.
        SettingsStore.Update(x => { x.LastMissYou = now; x.NextMissYou = 0; x.LastMissYouLine = title; });
        Log.Write("özledim", "selam verildi");
        hub.Deliver(new Note { Source = "Welvavel", Kind = "missyou", Title = title, Body = body });
    }

    /// <summary>Rastgele özlem sözü: son söz tekrarlanmaz; {ad} takma adla ya da kişiliğe göre hitapla doldurulur.</summary>
    private static (string Title, string Body) MissYouLine(WelvavelSettings s)
    {
        // Closeness picks the pool tier (0, 1, or 2 and above), and the personality picks the
        // tone.
        var level = Closeness(s);
        var all = MissYouPool(Premium.Personality, level);
        // Any entry whose localized title equals the last stored title is dropped. If that empties
        // the pool, the full pool is used.
        var pool = all.Where(p => L.N(p.TrTitle, p.EnTitle) != s.LastMissYouLine).ToArray();
        if (pool.Length == 0) pool = all;
        var p = pool[Random.Shared.Next(pool.Length)];
        // A non-blank nickname wins. Otherwise a personality-based form of address is used, and
        // unknown personalities get an empty name that Fill tidies away.
        var name = !string.IsNullOrWhiteSpace(s.Nickname) ? s.Nickname.Trim()
                 : Premium.Personality switch { "kanka" => L.N("kanka", "buddy"), "yakin" => L.N("canım", "my dear"), "gamer" => L.N("oyuncu", "player"), _ => "" };
        return (Fill(L.N(p.TrTitle, p.EnTitle), name), Fill(L.N(p.TrBody, p.EnBody), name));
    }

    private static string Fill(string text, string name)
    {
        // After {ad} is replaced, the regexes repair the text for an empty name. Spaces before
        // punctuation are removed, leading spaces and commas are stripped, and runs of spaces are
        // collapsed. For example, "{ad}, nerelerdesin?" becomes "nerelerdesin?", and "Hi {ad} 💜"
        // becomes "Hi 💜".
        text = text.Replace("{ad}", name);
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+([!?.,…])", "$1");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^[\s,]+", "");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s{2,}", " ").Trim();
        // The first letter is uppercased in tr-TR unless the spoken language is English. In
        // Turkish culture "iyi" becomes "İyi", with a dotted capital.
        return text.Length > 0 ? char.ToUpper(text[0], L.Spoken == "en" ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + text[1..] : text;
    }

    /// <summary>Kişilik tonu × yakınlık düzeyi → söz havuzu (TR/EN çift kayıt).</summary>
    private static Line[] MissYouPool(string personality, int level) => (personality, level) switch
    {
        ("kanka", 0) => new[] { new Line("Ne var ne yok {ad}?", "Bir süredir ses yok, bir şey lazım olursa buradayım!", "What's up, {ad}?", "Haven't heard from you in a while. I'm here if you need anything!"), new Line("Kanka orada mısın?", "Sıkılırsan bir müzik açayım mı? 🎧", "You there, buddy?", "Bored? Want me to put on some music? 🎧"), new Line("Hey {ad}! 👋", "Daha yeni tanıştık ama merak ettim, nasıl gidiyor?", "Hey {ad}! 👋", "We just met, but I was wondering how it's going.") },
        ("kanka", 1) => new[] { new Line("{ad}, nerelerdesin?", "Bayadır muhabbet etmedik, özledim valla!", "Where you at, {ad}?", "We haven't talked in ages. Honestly, I miss you!"), new Line("{ad}, ses ver!", "Yalnız kaldım burada, gel bir iki laf edelim 😄", "Say something, {ad}!", "It's lonely up here. Come chat for a bit 😄"), new Line("Mola vakti gelmedi mi?", "Bir kahve al gel, sohbet ederiz ☕", "Isn't it break time?", "Grab a coffee and come chat ☕") },
        ("kanka", _) => new[] { new Line("Seni özledim be {ad}!", "Bunca zamandır beraberiz, sensiz sıkılıyorum artık 😅", "Missed you, {ad}!", "We've been together so long, I get bored without you now 😅"), new Line("Kardeşim nerdesin?", "Eski günlerdeki gibi bir muhabbet açalım mı?", "Where are you, bro?", "Want to chat like the good old days?"), new Line("Bak kim geldi! 👀", "Şaka şaka, ben hep buradayım. Sen nasılsın {ad}?", "Look who's here! 👀", "Just kidding, I'm always here. How are you, {ad}?") },
        ("yakin", 0) => new[] { new Line("Merhaba {ad} 💜", "Bir süredir konuşmadık, iyi misin?", "Hi {ad} 💜", "We haven't talked in a while. Are you okay?"), new Line("Aklıma geldin", "Gününün nasıl geçtiğini merak ettim.", "You crossed my mind", "I was wondering how your day is going."), new Line("Buradayım", "Bir şeye ihtiyacın olursa ya da sadece konuşmak istersen, buradayım.", "I'm here", "If you need anything, or just want to talk, I'm here.") },
        ("yakin", 1) => new[] { new Line("Seni özledim {ad} 💜", "Bugün nasıl hissediyorsun? Anlatmak istersen dinlerim.", "I missed you, {ad} 💜", "How are you feeling today? I'm all ears if you want to talk."), new Line("Kendine iyi bakıyor musun?", "Su içtin mi, biraz mola verdin mi? Seni düşünüyorum.", "Are you taking care of yourself?", "Had some water? Taken a break? I'm thinking of you."), new Line("Hey {ad}, nasılsın gerçekten?", "Sadece bir merhaba demek istedim, gününü biraz güzelleştirmek için ☺\uFE0F", "Hey {ad}, how are you really?", "Just wanted to say hi and brighten your day a little ☺\uFE0F") },
        ("yakin", _) => new[] { new Line("Seni çok özledim {ad} 💜", "Seninle konuşmadan geçen saatler uzun geliyor. Neler yapıyorsun?", "I missed you so much, {ad} 💜", "Hours without talking to you feel long. What are you up to?"), new Line("Biliyor musun?", "Seninle bu kadar zaman geçirmek benim için çok güzel. İyi ki varsın.", "You know what?", "Spending all this time with you means a lot to me. I'm so glad you're here."), new Line("Bir mola ver {ad}", "Çok çalıştığını biliyorum. Gel biraz konuşalım, sonra kaldığın yerden devam edersin.", "Take a break, {ad}", "I know you're working hard. Come talk for a bit, then pick up where you left off.") },
        ("standart", 0) => new[] { new Line("Merhaba {ad}", "Yardımcı olabileceğim bir şey var mı?", "Hi {ad}", "Is there anything I can help with?"), new Line("Buradayım", "Bir şeye ihtiyacın olursa bana sorabilirsin.", "I'm here", "If you need anything, just ask.") },
        ("standart", 1) => new[] { new Line("Bir süredir konuşmadık", "Her şey yolunda mı? Bir şey lazım olursa buradayım.", "It's been a while", "Is everything okay? I'm here if you need anything."), new Line("Kısa bir hatırlatma", "Uzun süredir çalışıyorsan kısa bir mola iyi gelebilir.", "A quick reminder", "If you've been working for a while, a short break might help.") },
        ("standart", _) => new[] { new Line("Seni özledim {ad}", "Bir süredir konuşmadık. Bugün neler yapıyorsun?", "Missed you, {ad}", "We haven't talked in a while. What are you up to today?"), new Line("Merhaba, eski dost", "Yardım edebileceğim bir şey varsa söylemen yeterli.", "Hello, old friend", "If there's anything I can help with, just say so.") },
        ("resmi", 0) => new[] { new Line("İyi çalışmalar", "Yardımcı olabileceğim bir konu olursa buradayım.", "Have a productive day", "I'm here if there's anything I can help with."), new Line("Bilginize", "Bir süredir görüşmedik; ihtiyaç duyduğunuz bir konu var mı?", "Just checking in", "We haven't spoken in a while. Is there anything you need?") },
        ("resmi", 1) => new[] { new Line("Kısa bir hatırlatma", "Uzun süredir çalışıyorsunuz; kısa bir mola verimliliği artırabilir.", "A quick reminder", "You've been working for a while; a short break can boost productivity."), new Line("Durum kontrolü", "Gündeminizde yardımcı olabileceğim bir iş var mı?", "Status check", "Is there anything on your agenda I can help with?") },
        ("resmi", _) => new[] { new Line("Tekrar merhaba {ad}", "Birlikte çalışmaktan memnuniyet duyuyorum. Bugün size nasıl destek olabilirim?", "Hello again, {ad}", "It's a pleasure working with you. How can I support you today?"), new Line("İyi çalışmalar dilerim", "Mail, takvim ya da başka bir konuda yardımcı olabilirim.", "Wishing you a productive day", "I can help with mail, your calendar or anything else.") },
        ("gamer", 0) => new[] { new Line("Hey {ad}, lobi sessiz 🎮", "Yeni bir göreve hazır mısın? Bir şey lazım olursa ping at.", "Hey {ad}, the lobby's quiet 🎮", "Ready for a new quest? Ping me if you need anything."), new Line("AFK mısın?", "Ben burada bekliyorum, hazır olunca haber ver!", "Are you AFK?", "I'm waiting right here. Let me know when you're ready!"), new Line("Player 2 bağlandı mı?", "Sohbet etmek istersen ben hazırım ⚔\uFE0F", "Has player 2 joined?", "Ready whenever you want to chat ⚔\uFE0F") },
        ("gamer", 1) => new[] { new Line("Seni özledim {ad}! 🎮", "Bir süredir co-op yapmadık. Gel bir tur takılalım!", "Missed you, {ad}! 🎮", "We haven't played co-op in a while. Come hang out for a round!"), new Line("Mola için save noktası!", "Bayadır grind ediyorsun, biraz HP doldur, su iç 🧃", "Save point: take a break!", "You've been grinding for a while. Refill your HP, drink some water 🧃"), new Line("Lobi seni bekliyor", "Yeni quest var mı? Birlikte halledelim, GG garanti 🏆", "The lobby's waiting", "Got a new quest? Let's clear it together, GG guaranteed 🏆") },
        ("gamer", _) => new[] { new Line("Duo partnerim nerede? 🎮", "Bunca zamandır beraber oynuyoruz, sensiz respawn bile sıkıcı. Gel konuşalım!", "Where's my duo partner? 🎮", "We've played together so long that even respawning is boring without you. Come talk!"), new Line("{ad}, efsane geri döndü mü?", "Seni özledim! Bugünün boss fight'ı ne, birlikte keselim ⚔\uFE0F", "{ad}, is the legend back?", "Missed you! What's today's boss fight? Let's take it down together ⚔\uFE0F"), new Line("Achievement unlocked: Özlemek 🏆", "Seninle bu kadar level atladık, bir merhaba demek istedim!", "Achievement unlocked: Missing you 🏆", "We've leveled up so much together, I just wanted to say hi!") },
        (_, 0) => new[] { new Line("Merhaba {ad}! 👋", "Bir şey lazım olursa buradayım!", "Hi {ad}! 👋", "I'm here if you need anything!"), new Line("Nasıl gidiyor?", "Yardım edebileceğim bir şey var mı? ✨", "How's it going?", "Anything I can help with? ✨"), new Line("Ben buradayım!", "Sohbet etmek istersen bir tık uzağındayım.", "I'm right here!", "If you want to chat, I'm just a click away.") },
        (_, 1) => new[] { new Line("Seni özledim! ✨", "Bir süredir konuşmadık, neler yapıyorsun {ad}?", "I missed you! ✨", "We haven't talked in a while. What are you up to, {ad}?"), new Line("Hehe, merhaba {ad}!", "Bugün nasıl geçiyor? Anlatsana!", "Hehe, hi {ad}!", "How's your day going? Tell me!"), new Line("Mola zamanı mı?", "Biraz dinlenmeye ne dersin? Bir şarkı açabilirim 🎶", "Break time?", "How about a little rest? I can put on a song 🎶") },
        _ => new[] { new Line("Seni çoook özledim! 💜", "Uzun zamandır beraberiz, sensiz canım sıkılıyor. Neler yapıyorsun {ad}?", "I missed you sooo much! 💜", "We've been together a long time and I get bored without you. What are you up to, {ad}?"), new Line("{ad}, aklıma geldin!", "Seninle sohbet etmeyi özledim. Gel biraz konuşalım ✨", "{ad}, you crossed my mind!", "I miss chatting with you. Come talk for a bit ✨"), new Line("Bir merhaba bırakayım dedim", "İyi ki varsın! Bugün senin için ne yapabilirim?", "Just dropping by to say hi", "So glad you're here! What can I do for you today?") },
    };
    /// <summary>Şu an müzik çalan uygulamaya göre platform; tanınmıyorsa YouTube.</summary>
    private string MusicPlatform() => media.Current.App switch
    {
        "Spotify" => "spotify", "Apple Music" or "iTunes" => "appleMusic", "Deezer" => "deezer",
        "TIDAL" => "tidal", "Amazon Music" => "amazonMusic", "YouTube Music" => "youtubeMusic", _ => "youtube",
    };
    /// <summary>Platform kimliğinin görünen adı.</summary>
    private static string PlatformName(string p) => p switch
    {
        "spotify" => "Spotify", "appleMusic" => "Apple Music", "deezer" => "Deezer",
        "tidal" => "TIDAL", "amazonMusic" => "Amazon Music", "youtubeMusic" => "YouTube Music", _ => "YouTube",
    };
    /// <summary>Şarkıyı kullanıcının müzik platformunda açar: Spotify'da şarkı bulunursa hesap üzerinden çalınır, bulunmazsa arama açılır;
    /// diğer platformlarda şarkının sayfası ya da arama sayfası açılır.</summary>
    private async Task<object> MusicPlayAsync(string songUrl, string title, string artist)
    {
        // The platform follows the app now playing, not a stored preference. Unknown or absent
        // apps fall back to YouTube.
        var platform = MusicPlatform();
        // Artist and title are joined as the search text. The trim handles an empty artist.
        var query = (artist + " " + title).Trim();
        var autoplay = true;
        string url;
        switch (platform)
        {
            // A "spotify:track:" URI gives the id after its 14-character prefix. Otherwise the
            // track is looked up by query. A found track plays through the account and the method
            // returns early, skipping the pause and the link opening below.
            case "spotify" when (songUrl.StartsWith("spotify:track:") ? songUrl[14..] : await SpotifyTrackAsync(query, title)) is { } track:
                await SpotifyPlayAsync(track);
                Log.Write("müzik", $"aranan şarkı açıldı: {title} — {artist} (Spotify)"); return new { platform = "Spotify", autoplay = true, note = (string?)null };
            // No Spotify track was found, so the Spotify search URI opens and the user must start
            // playback.
            case "spotify":
                url = "spotify:search:" + Uri.EscapeDataString(query); autoplay = false; break;
            case "appleMusic":
                // Apple Music opens the given song URL as is. The user must press play, which the
                // note below explains.
                url = songUrl; autoplay = false; break;
            case "amazonMusic":
                url = "https://music.amazon.com/search/" + Uri.EscapeDataString(query); autoplay = false; break;
            case "tidal":
                url = "https://listen.tidal.com/search?q=" + Uri.EscapeDataString(query); autoplay = false; break;
            // Deezer opens the app link when a track id is found and falls back to the web search
            // otherwise. Both branches leave autoplay true.
            case "deezer" when await DeezerTrackAsync(query) is { } trackId:
                url = "deezer://www.deezer.com/track/" + trackId; break; // şarkının kendi sayfası
            case "deezer":
                url = "https://www.deezer.com/search/" + Uri.EscapeDataString(query); break;
            default:
                // YouTube Music de bu yolu izler: ilk sonuç doğrudan açılır, sonuç yoksa arama sayfası.
                var pick = await YouTube.FirstAsync(query);
                // A YouTube Music or YouTube watch link is built from the first hit's id. With no
                // hit, the search page opens and autoplay becomes false.
                url = pick is not null ? (platform == "youtubeMusic" ? "https://music.youtube.com/watch?v=" : "https://www.youtube.com/watch?v=") + pick.Id : YouTube.SearchUrl(query);
                autoplay = pick is not null; break;
        }
        // başka bir uygulamada çalan müzik varsa duraklat
        if (media.Current.Playing && PlatformName(platform) != media.Current.App) media.Control("pause");
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) OpenExternal(url);
        else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        Log.Write("müzik", $"aranan şarkı açıldı: {title} — {artist} ({PlatformName(platform)})");
        // The note is null when autoplay is true. Otherwise it tells the user what to press: ▶ on
        // an Apple Music page, or the first result elsewhere.
        var note = autoplay ? null : platform == "appleMusic" ? L.T("şarkının sayfası açıldı, çalmak için ▶'ye bas", "the song's page is open, press ▶ to play")
            : L.T("çalmak için ilk sonuca bas", "press the first result to play");
        return new { platform = PlatformName(platform), autoplay, note };
    }
    /// <summary>Müzik araması: Spotify'da önce hesaptan; sonuç yoksa iTunes kataloğundan (bu cihazın bölgesi).
    /// Aynı başlık+sanatçı tekrarlarından ilki tutulur.</summary>
    private async Task<List<Song>> MusicSearchAsync(string q)
    {
        q = q.Trim();
        // Queries shorter than two characters return an empty list without any request.
        if (q.Length < 2) return new();
        // For Spotify users, account results are returned whenever there is at least one. The
        // iTunes catalog is queried only when Spotify finds nothing.
        if (MusicPlatform() == "spotify" && await SpotifySearchAsync(q) is { Count: > 0 } mine) return mine;
        // The device's region code limits the iTunes results to that country's store.
        var country = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
        // The URL comes from At with a default iTunes query for up to 10 songs. The parsed
        // document is disposed when the method ends.
        using var doc = System.Text.Json.JsonDocument.Parse(await musicHttp.GetStringAsync(At("WELVAVEL_ITUNES_URL", $"https://itunes.apple.com/search?term={Uri.EscapeDataString(q)}&media=music&entity=song&limit=10&country={country}")));
        var all = new List<Song>();
        foreach (var it in AiCatalog.EnumerateArrayOrEmpty(Json.Obj(doc.RootElement, "results")))
        {
            var art = Json.Str(it, "artworkUrl100");
            // The artwork URL's 100x100bb size token is swapped for 160x160bb. The duration is
            // converted from milliseconds to whole seconds, rounding down.
            all.Add(new Song(Json.Str(it, "trackName"), Json.Str(it, "artistName"), Json.Str(it, "collectionName"),
                art.Length > 0 ? art.Replace("100x100bb", "160x160bb") : null, (int)(Json.Num(it, "trackTimeMillis") / 1000),
                Json.Str(it, "trackViewUrl")));
        }
        // Results without a title or URL are dropped. Duplicates by lowercased title and artist
        // keep their first entry, and at most 8 songs are returned.
        return all.Where(x => x.Title.Length > 0 && x.Url.Length > 0).GroupBy(x => (x.Title.ToLowerInvariant(), x.Artist.ToLowerInvariant()))
            .Select(g => g.First()).Take(8).ToList();
    }
}
