/*
 * Runs live captions. An audio callback fills a rolling sample buffer, and CaptionLoopAsync
 * repeatedly transcribes that buffer and commits words once consecutive reads agree on them.
 * Commit groups committed words into sentence units for TranslateLoopAsync, and a 16 ms UI timer
 * draws whatever text is ready. These paths share one CapSession held in caps, and clearing caps
 * and cancelling its token ends them. Sample counts are treated as 16 kHz (16000 per second), so
 * 8000 samples is half a second.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

internal sealed partial class WelvavelContext
{
    /// <summary>
    /// Gives whole-degree text for a double, e.g. 21.6 becomes "22°"; any other value, null
    /// included, shows a dash.
    /// </summary>
    private static string Temp(object? v) => v is double d ? Math.Round(d) + "°" : "—";
    /// <summary>
    /// Colours a value by the thresholds in b: at or above Item2 is red, at or above Item1 is
    /// amber, and anything lower is white. For example b=(70,85) gives amber for 75 and red for 90;
    /// non-double values stay white.
    /// </summary>
    private static Color Heat(object? v, (double, double) b) => v is not double d ? Color.White
        : d >= b.Item2 ? Color.FromArgb(255, 110, 110) : d >= b.Item1 ? Color.FromArgb(255, 200, 90) : Color.White;

    // -------------------------------------------------------------------------- canlı altyazı

    public bool CaptionsOn => caps != null;

    /// <summary>
    /// Snapshot pushed to the dock UI: live status, last error, engine install and download state,
    /// and every caption setting.
    /// </summary>
    private object CaptionState() => new
    {
        active = caps != null, error = caps?.Error ?? "", installed = Voice.Installed, setup = voiceSetup,
        source = SettingsStore.Current.CaptionSource, lang = SettingsStore.Current.CaptionLang,
        translate = SettingsStore.Current.CaptionTranslate, size = SettingsStore.Current.CaptionSize,
        bg = SettingsStore.Current.CaptionBg, frame = SettingsStore.Current.CaptionFrame, pos = SettingsStore.Current.CaptionPos,
        original = SettingsStore.Current.CaptionShowOriginal,
    };

    /// <summary>
    /// Applies only the keys present in d and coerces unknown values. Any source other than "mic"
    /// becomes "sys", an unknown language falls back to "auto", an unknown translation target turns
    /// translation off (empty string), and size and background are clamped to 14–64 and 0–100.
    /// </summary>
    private object CaptionsSet(JsonElement d)
    {
        // These values are read before Update so the changes can be compared afterwards.
        var oldSource = SettingsStore.Current.CaptionSource;
        var oldTr = SettingsStore.Current.CaptionTranslate;
        SettingsStore.Update(s =>
        {
            if (Json.Has(d, "source")) s.CaptionSource = Json.Str(d, "source") == "mic" ? "mic" : "sys";
            if (Json.Has(d, "lang")) s.CaptionLang = Json.Str(d, "lang") is var l && (l == "auto" || L.Codes.Contains(l)) ? l : "auto";
            if (Json.Has(d, "translate")) s.CaptionTranslate = L.Codes.Contains(Json.Str(d, "translate")) ? Json.Str(d, "translate") : "";
            if (Json.Has(d, "size")) s.CaptionSize = (int)Math.Clamp(Json.Num(d, "size"), 14, 64);
            if (Json.Has(d, "bg")) s.CaptionBg = (int)Math.Clamp(Json.Num(d, "bg"), 0, 100);
            if (Json.Has(d, "frame")) s.CaptionFrame = Json.Bool(d, "frame");
            if (Json.Has(d, "pos")) s.CaptionPos = Json.Str(d, "pos") == "top" ? "top" : "bottom";
            if (Json.Has(d, "original")) s.CaptionShowOriginal = Json.Bool(d, "original");
        });
        // A local copy keeps one session for the checks below even if caps changes meanwhile.
        var c = caps;
        if (c != null && SettingsStore.Current.CaptionTranslate != oldTr)
        {
            // Dil değişti: henüz ekrana gelmemiş altyazılar eski dilde, onları atıp yeni dilde çevir
            c.Tr.Reset();
            // Unit and TrQueue are cleared under the same locks that Commit and TranslateLoopAsync
            // take.
            lock (c.Unit) c.Unit.Clear();
            lock (c.TrQueue) c.TrQueue.Clear();
            WarmTranslator();
            OllamaIdleCheck("altyazı çevirisi kapandı");
        }
        // A source change restarts capture; any other change only marks the window for redraw.
        CaptionsSettingsChanged(oldSource != SettingsStore.Current.CaptionSource);
        return CaptionState();
    }

    /// <summary>
    /// Turning on requires Premium; turning off stops capture and returns the state. When the voice
    /// engine is missing, this call only starts a background download, flagging voiceSetup and
    /// pushing state before and after it, and capture does not start until captions are toggled on
    /// again.
    /// </summary>
    private object CaptionsToggle(bool on)
    {
        if (on && !Premium.Active) throw new InvalidOperationException(L.T("Canlı altyazı Welvavel Premium'da.", "Live captions are part of Welvavel Premium."));
        if (!on) { StopCaptions(); return CaptionState(); }
        if (caps != null) return CaptionState();
        if (!Voice.Installed) { _ = Task.Run(async () => { voiceSetup = true; Dock.Push("captions", CaptionState()); try { await Voice.EnsureAsync(); } catch (Exception x) { Log.Write("altyazı", "motor indirilemedi: " + x.Message); } voiceSetup = false; Dock.Push("captions", CaptionState()); }); return CaptionState(); }
        var s = new CapSession();
        // The callback appends under s.Gate and keeps only the newest 480,000 samples (30 s),
        // dropping the oldest first.
        s.Src = RecAudioSource.OpenPcm(SettingsStore.Current.CaptionSource != "mic", samples =>
        {
            // Count is read before locking, and Poke runs only when the buffer held nothing before
            // this batch.
            var c = s.Seg.Count;
            lock (s.Gate)
            {
                s.Seg.AddRange(samples);
                if (s.Seg.Count > 480_000) s.Seg.RemoveRange(0, s.Seg.Count - 480_000);
            }
            if (c == 0) s.Poke();
        });
        // A null source means no device was found; caps stays unset, so captions remain off.
        if (s.Src == null) throw new InvalidOperationException(L.T("Ses alınamadı: hoparlör ya da mikrofon bulunamadı.", "Couldn't capture audio: no speaker or microphone found."));
        caps = s;
        capWin ??= new CaptionWindow();
        if (capTimer == null)
        {
            // 16 ms gives about 60 redraws per second; the timer is created once and reused across
            // sessions.
            capTimer = new System.Windows.Forms.Timer { Interval = 16 };
            capTimer.Tick += (_, _) => CaptionTick();
        }
        capTimer.Start();
        Log.Write("altyazı", $"açıldı (kaynak {SettingsStore.Current.CaptionSource}, dil {SettingsStore.Current.CaptionLang}, çeviri {(SettingsStore.Current.CaptionTranslate is { Length: > 0 } t ? t : "yok")})");
        WarmTranslator();
        // Transcription and translation run as separate background loops, so a slow translation
        // does not delay new words.
        _ = Task.Run(() => CaptionLoopAsync(s));
        _ = Task.Run(() => TranslateLoopAsync(s));
        return CaptionState();
    }

    private void StopCaptions()
    {
        // caps is cleared before cancelling so CaptionTick and CaptionsOn see the session as gone;
        // the loops end through the cancelled token.
        var s = caps; if (s == null) return;
        caps = null; s.Cts.Cancel(); s.Src?.Dispose();
        capTimer?.Stop(); capWin?.Clear();
        VoiceIdleCheck();
        OllamaIdleCheck("canlı altyazı kapandı");
        Log.Write("altyazı", "kapandı");
    }

    private void CaptionsSettingsChanged(bool sourceChanged)
    {
        // Ses kaynağı değişince akış yeniden kurulur
        if (caps != null && sourceChanged) { StopCaptions(); CaptionsToggle(true); }
        if (capWin != null) capWin.Dirty();
    }

    /// <summary>~60 Hz: hazır olan (eş zamanlı çeviriyi beklemeden ham) metni ekranda yeniden çiz.</summary>
    private void CaptionTick()
    {
        // If the session or window is gone, the timer stops itself and the window is cleared.
        var s = caps;
        if (s == null || capWin == null) { capTimer?.Stop(); capWin?.Clear(); return; }
        var ss = SettingsStore.Current;
        var tr = ss.CaptionTranslate.Length > 0;
        // Alt pencerede kayıt için geçmiş bırakma: bayat olmasınlar diye görünürden atılır
        if (tr && !ss.CaptionShowOriginal) s.Orig.Reset();
        // With translation off, the translated buffer is emptied so no old translation is kept.
        if (!tr) s.Tr.Reset();
        var wa = Screen.FromHandle(Dock.Handle).WorkingArea;
        // With translation on, translated text is the main line, and the original is passed as a
        // second line only when CaptionShowOriginal is set; otherwise the original is the main
        // line. The scale is the dock's DPI over 96, e.g. 144 DPI gives 1.5.
        capWin.Tick(tr ? s.Tr : s.Orig, tr && ss.CaptionShowOriginal ? s.Orig : null, s.LastWordAt, ss, wa, Dock.DeviceDpi / 96f);
    }

    /// <summary>Bu makine zaten Ollama kullanıyorsa model önceden ısıtılır:
    /// ilk çeviri tam cümleyi bekleyip model yüklenmeyi de beklemesin.</summary>
    private void WarmTranslator()
    {
        // The model is warmed only when translation is on and Ollama is installed.
        if (SettingsStore.Current.CaptionTranslate.Length > 0 && Ollama.Installed)
            _ = Task.Run(() => Ollama.WarmAsync(ModelOf("ollama")));
    }

    /// <summary>
    /// Local-agreement loop: each read transcribes the whole current window, and a word is
    /// committed only when it matches the previous read's guess at the same place, apart from the
    /// silence, stall and length rules below. Committed words of the current window stay in BufDone
    /// so the next read can be aligned past them. When audio is cut, those words move into History
    /// as context.
    /// </summary>
    private async Task CaptionLoopAsync(CapSession s)
    {
        var engine = VoiceEngine();
        var read = 0;          // motorun çözdüğü örnek sayısı
        var lastRead = 0L;
        var fails = 0;         // art arda başarısız okuma: sıklığı düşürmek için
        var progress = Environment.TickCount64;   // son kelimelerin kesinleştiğini bildiğimiz an
        var stats = (at: Environment.TickCount64, reads: 0, ms: 0L, words: 0);   // günlüğe (bkz. Log)
        try
        {
            while (!s.Cts.IsCancellationRequested)
            {
                // Okutamadıkça okuma sıklığı düşer (en çok 1,5 sn'de bir);
                // ses yine de sıkı toplanır, gecikmeye eklenmez
                await Task.Delay(fails > 2 ? 1500 : 60, s.Cts.Token);
                // Dakikada bir: ortalama okuma süresi ve saniyede kaç okuma yaptığımız — bu iki sayı günlükten okunabilsin (altyazı kaç kez takıldığını buradan görürüz)
                if (Environment.TickCount64 - stats.at > 60_000)
                {
                    // Averages are logged only when at least one read happened, so the division by
                    // reads cannot be zero; TrCount is guarded the same way.
                    if (stats.reads > 0) Log.Write("altyazı", $"son dakika: {stats.reads} okuma, ortalama {stats.ms / stats.reads} ms, {stats.words} kelime"
                        + (s.TrCount > 0 ? $", {s.TrCount} cümle çevrildi (cümle bitince ortalama {s.TrMs / s.TrCount} ms sonra ekranda)" : ""));   // çeviri de altyazının rakamıysa onun da süresi günlükte olsun
                    stats = (Environment.TickCount64, 0, 0, 0); s.TrCount = 0; s.TrMs = 0;
                }
                // The Unit lock is taken because QueueUnit expects its caller to hold it.
                if (Environment.TickCount64 - s.LastWordAt > 2500)   // konuşma durmuşsa yarım kalan cümleyi de çevir
                    lock (s.Unit) QueueUnit(s);
                float[] seg; lock (s.Gate) seg = s.Seg.ToArray();
                // Skips this pass unless the window holds at least 8000 samples (0.5 s), at least
                // 3200 new samples (0.2 s) arrived since the last read, and 400 ms have passed
                // since it.
                if (seg.Length < 8000 || seg.Length - read < 3200 || Environment.TickCount64 - lastRead < 400) continue;
                // Sessizlikte motor okutmuyoruz: gerçek metni tamamlayamayacak Whisper buraya uydurma
                // yazıyordu ("Thank you."). Girdi ok dışı, uçucu metin zaten temiz kalsın.
                if (Rms(seg) < 0.006f)
                {
                    // In silence the pending guess is committed as final and the language lock is
                    // released, so the next speech detects its language anew.
                    Commit(s, s.Guess, s.LastLang, true);
                    s.BufDone.AddRange(s.Guess); s.Guess = []; s.Lang = "";
                    // Past one second of silent audio, all but the last 5333 samples (about a
                    // third of a second) are dropped and every committed word moves to History.
                    if (seg.Length > 16_000)
                    {
                        lock (s.Gate) s.Seg.RemoveRange(0, seg.Length - 5333);
                        Forget(s, s.BufDone.Count); read = 0;
                    }
                    continue;
                }
                var cfg = SettingsStore.Current;
                var auto = cfg.CaptionLang == "auto";
                lastRead = Environment.TickCount64; read = seg.Length;
                // Only the last 220 characters of History go to the engine as prompt context.
                var prior = s.History.Length <= 220 ? s.History : s.History[^220..];   // bağlamın tamamı buna sığıyor
                var t0 = Environment.TickCount64;
                // In auto mode the language locked by an earlier confident read is reused;
                // otherwise the engine detects it.
                var heard = await engine.TranscribeCaptionAsync(seg, auto ? (s.Lang.Length > 0 ? s.Lang : "auto") : cfg.CaptionLang, prior.Length > 0 ? prior : null, s.Cts.Token);
                stats.reads++; stats.ms += Environment.TickCount64 - t0;
                // A null result counts as a failure; after three in a row the loop slows to 1.5 s
                // between reads.
                if (heard == null) { fails++; continue; }
                fails = 0;
                // The language is locked only from a read that has words and a probability of 0.7
                // or more; LastLang follows every read that reports a language.
                if (auto && s.Lang.Length == 0 && heard.Words.Count > 0 && heard.LangProb >= 0.7) s.Lang = heard.Lang;
                if (heard.Lang.Length > 0) s.LastLang = heard.Lang;
                var hyp = heard.Words;
                NoteStops(s, hyp, heard.Lang.Length > 0 ? heard.Lang : s.LastLang);
                var start = Align(hyp, s.BufDone);        // önceki okumadaki beklenen konuma göre bul
                // rest is the part of this read after the words already committed.
                var rest = hyp.Skip(start).ToList();
                var tailSilent = seg.Length > 12_800 && Rms(seg[^12_800..]) < 0.0042f;   // 0,8 sn'lik sessizlik = bu konuşmacının sırası bitti
                var agreed = Agree(rest, s.Guess);
                // Without trailing silence the last word stays pending even if it agreed, since it
                // may still change. For example, a rest of 5 words with 4 agreed commits 4, and
                // with 5 agreed it also commits 4 unless the last word ends a sentence.
                var commit = tailSilent ? rest.Count : Math.Min(agreed, rest.Count - 1);
                if (!tailSilent && rest.Count > 0 && agreed == rest.Count && SentenceEnd.IsMatch(rest[^1].Text)) commit = rest.Count;   // hepsi aynı sözü veriyorsa bekletecek yeni hiçbir şey yok
                // If nothing is committed for 2.5 s while 3 or more words wait, all but the last
                // two are forced out, e.g. 6 pending words commit 4.
                if (commit > 0 || rest.Count == 0) progress = Environment.TickCount64;
                else if (rest.Count >= 3 && Environment.TickCount64 - progress > 2500) { commit = rest.Count - 2; progress = Environment.TickCount64; }
                stats.words += commit;
                // Each committed word gets its sentence stop back if a recent read marked a stop
                // between it and the following word.
                var done = rest.Take(commit).Select((w, i) => KeepStop(s, w, i + 1 < rest.Count ? rest[i + 1] : null)).ToList();
                s.BufDone.AddRange(done);
                Commit(s, done, s.LastLang, tailSilent);
                s.Guess = rest.Skip(commit).ToList();
                // Window length in seconds, e.g. 160,000 samples is 10 s.
                var offset = seg.Length / 16000.0;
                // At the end of a turn the whole window is cut and its committed words move to
                // History.
                if (tailSilent) { Cut(s, seg.Length, s.BufDone.Count); s.Guess = []; s.Lang = ""; read = 0; continue; }
                // Beyond 8 s, the window is cut at the last engine segment that ends at least 1 s
                // in and at least 0.2 s before the window end, and whose last word is already
                // committed, so no pending word is lost.
                if (offset > 8 && hyp.Count > 0)
                {
                    var boundary = 0; double segEnd = 0;
                    for (var i = 0; i < heard.SegEnds.Count; i++)
                    {
                        var e = hyp.FindLastIndex(w => w.Seg == i);
                        if (e >= 0 && e < start + commit && heard.SegEnds[i] >= 1 && heard.SegEnds[i] < offset - 0.2)
                            { boundary = e + 1; segEnd = heard.SegEnds[i]; }
                    }
                    if (segEnd > 0) { Cut(s, Math.Min((int)(segEnd * 16000.0), seg.Length), boundary); read = 0; continue; }
                }
                // Past 12 s with no usable segment end, everything pending is committed and the
                // whole window is cut, which bounds the transcription input.
                if (offset > 12) { Commit(s, s.Guess, s.LastLang, true); s.BufDone.AddRange(s.Guess); s.Guess = []; Cut(s, seg.Length, s.BufDone.Count); read = 0; }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception x) { Log.Write("altyazı", "hata: " + x.Message); s.Error = x.Message; Ui.Post(() => Dock.Push("captions", CaptionState())); }
    }

    /// <summary>
    /// Drops the first samples, never more than the buffer holds, and moves the matching committed
    /// words to History.
    /// </summary>
    private static void Cut(CapSession s, int samples, int words)
    {
        lock (s.Gate) s.Seg.RemoveRange(0, Math.Min(samples, s.Seg.Count));
        Forget(s, words);
    }

    /// <summary>Kesilen söz grubunu geçmişe al (motorun bağlamı için), geçmiş sınırlı kalsın.</summary>
    private static void Forget(CapSession s, int words)
    {
        // The count is clamped so a boundary past the committed words cannot overrun BufDone.
        words = Math.Min(words, s.BufDone.Count);
        if (words == 0) return;
        var text = JoinWords(s.BufDone.Take(words));
        s.History = ((s.History.Length > 0 ? s.History + " " : "") + text);
        // Once History passes 1000 characters only its last 600 are kept, so trimming happens
        // occasionally rather than on every call.
        if (s.History.Length > 1000) s.History = s.History[^600..];
        s.BufDone.RemoveRange(0, words);
    }

    /// <summary>Yeni okumadaki bir kelimelik dizinin önceki okumadaki beklenen konuma düşen en yakın yeri.</summary>
    private static int Align(List<Voice.CapWord> hyp, List<Voice.CapWord> done)
    {
        // K keeps only lowercased letters and digits, so "Hello," and "hello" match.
        static string K(string w) => new(w.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        var n = done.Count;
        if (n == 0) return 0;
        var last = K(done[^1].Text); var prev = n > 1 ? K(done[^2].Text) : null;
        // Positions are tried outward from n: first n, then n-1 and n+1, up to n±4. For example,
        // with 5 committed words ending "the cat" and the engine having inserted one word earlier,
        // p=6 matches and the new part starts after the sixth word.
        for (var d = 0; d <= 4; d++)
            foreach (var p in d == 0 ? (int[])[n] : (int[])[n - d, n + d])
            {
                if (p < 1 || p > hyp.Count || K(hyp[p - 1].Text) != last) continue;
                if (prev != null && p >= 2 && K(hyp[p - 2].Text) != prev) continue;
                return p;
            }
        // With no match, the new read is assumed to repeat the committed words one for one.
        return Math.Min(n, hyp.Count);
    }

    /// <summary>İki önerinin söze düşen başlangıcı (harf ve rakam eşit olanlar eşleşir, başharf/noktalama önemsizleşir).</summary>
    private static int Agree(List<Voice.CapWord> a, List<Voice.CapWord> b)
    {
        static string K(string w) => new(w.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        var i = 0;
        while (i < a.Count && i < b.Count)
        {
            var (x, y) = (K(a[i].Text), K(b[i].Text));
            // Words made only of punctuation compare by raw text, since K leaves them empty.
            if (x.Length > 0 ? x != y : a[i].Text != b[i].Text) break;
            i++;
        }
        return i;
    }

    private static void NoteStops(CapSession s, List<Voice.CapWord> hyp, string lang)
    {
        long now = Environment.TickCount64;
        // Capitalised starts count as sentence breaks only for a known language other than German,
        // where nouns are capitalised too.
        var latin = lang.Length > 0 && lang != "de";
        for (var i = 0; i + 1 < hyp.Count; i++)
        {
            var (w, next) = (hyp[i], hyp[i + 1]);
            // A stop is an explicit sentence end, or an engine segment break followed by a
            // capitalised word, unless the word matches SoftEnd or the next word matches PronounI.
            var stop = SentenceEnd.IsMatch(w.Text)
                || (latin && w.Seg != next.Seg && char.IsUpper(next.Text.FirstOrDefault(char.IsLetter))
                    && !SoftEnd.IsMatch(w.Text) && !PronounI.IsMatch(next.Text));
            // Stops are keyed by the normalised word pair and stamped with the time, so a later
            // read that drops the punctuation can still restore it.
            if (stop) s.Stops[StopKey(w, next)] = now;
        }
        // Pruning waits until more than 200 pairs exist, then drops pairs not marked within the
        // last 30 s.
        if (s.Stops.Count > 200)
            foreach (var k in s.Stops.Where(x => now - x.Value > 30_000).Select(x => x.Key).ToList()) s.Stops.Remove(k);
    }

    /// <summary>
    /// Existing sentence ends and the last word pass through unchanged. Otherwise the SoftEnd match
    /// is removed and a full stop is appended, the ideographic one when any character satisfies
    /// Voice.IsUnspaced.
    /// </summary>
    private static Voice.CapWord KeepStop(CapSession s, Voice.CapWord w, Voice.CapWord? next)
        => next == null || SentenceEnd.IsMatch(w.Text) || !s.Stops.ContainsKey(StopKey(w, next)) ? w
            : w with { Text = SoftEnd.Replace(w.Text, "") + (w.Text.Any(Voice.IsUnspaced) ? "。" : ".") };

    private static string StopKey(Voice.CapWord a, Voice.CapWord b)
    {
        static string K(string w) => new(w.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return K(a.Text) + "|" + K(b.Text);
    }

    /// <summary>Kesinleşen sözleri yeni basıma ekle; ara ara çeviriciye de cümle cümle gönder.</summary>
    private static void Commit(CapSession s, List<Voice.CapWord> ws, string lang, bool flush)
    {
        // LastWordAt drives the 2.5 s flush in CaptionLoopAsync and is passed to the window.
        if (ws.Count > 0)
        {
            s.LastWordAt = Environment.TickCount64;
            s.Orig.Add(ws.Select(w => (w.Text, w.Space)));
            if (SettingsStore.Current.CaptionTranslate.Length > 0)
            {
                // Cümle sonunda ya da 28 kelimede birimi tamamla
                lock (s.Unit)
                {
                    foreach (var w in ws)
                    {
                        // UnitLang is overwritten for each word, so a unit carries the language of
                        // its last word.
                        s.Unit.Add(w); s.UnitLang = lang;
                        if (SentenceEnd.IsMatch(w.Text) || s.Unit.Count >= 28) QueueUnit(s);
                    }
                }
            }
        }
        // flush also queues a half-built unit, e.g. at the end of a turn.
        if (flush) lock (s.Unit) QueueUnit(s);
    }

    /// <summary>Biriktirilmiş birimi çeviri kuyruğuna al. Çağıran s.Unit’i kilitli tutmalı.</summary>
    private static void QueueUnit(CapSession s)
    {
        if (s.Unit.Count == 0) return;   // çağıranlar zaten Unit'i kilitli tutuyor
        var text = JoinWords(s.Unit);
        s.Unit.Clear();
        // The queue time is stored so TranslateLoopAsync can measure the delay until the line is
        // shown.
        lock (s.TrQueue) s.TrQueue.Enqueue((text, s.UnitLang, Environment.TickCount64));
        s.Poke();
    }

    /// <summary>Kelimeleri (aralarındaki boşluk bilgisiyle) tek bir cümle olarak yeniden birleştir.</summary>
    private static string JoinWords(IEnumerable<Voice.CapWord> ws)
    {
        var sb = new StringBuilder();
        // A space goes before a word only when its Space flag is set and it is not first, so text
        // without spaces joins directly.
        foreach (var w in ws) { if (sb.Length > 0 && w.Space) sb.Append(' '); sb.Append(w.Text); }
        return sb.ToString();
    }

    /// <summary>Kaba dil kodu → çeviri komutunda görünen ad.</summary>
    private static string CapLangName(string code) => code switch
    {
        "tr" => "Turkish", "en" => "English", "de" => "German", "fr" => "French", "es" => "Spanish",
        "pt" => "Portuguese", "ru" => "Russian", "ja" => "Japanese", "ko" => "Korean", "zh" => "Simplified Chinese",
        "it" => "Italian", "nl" => "Dutch", "pl" => "Polish", "ar" => "Arabic", "uk" => "Ukrainian",
        "sv" => "Swedish", "hi" => "Hindi", "id" => "Indonesian", _ => "",
    };

    /// <summary>Kuyruktaki cümleleri hedef dile çevirip ekrana yazar; cümleler sırayla çevrilir, 3 ya da daha çok birim biriktiyse hepsi tek seferde çevrilir.</summary>
    private async Task TranslateLoopAsync(CapSession s)
    {
        try
        {
            while (!s.Cts.IsCancellationRequested)
            {
                // Each wake-up drains the queue fully before waiting again.
                await s.Work.WaitAsync(s.Cts.Token);
                while (!s.Cts.IsCancellationRequested)
                {
                    List<(string Text, string Lang, long At)>? items;
                    lock (s.TrQueue)
                    {
                        if (s.TrQueue.Count == 0) break;
                        if (s.TrQueue.Count >= 3) { items = s.TrQueue.ToList(); s.TrQueue.Clear(); }   // bekleyenleri tek seferde al
                        else items = [s.TrQueue.Dequeue()];
                    }
                    var text = string.Join(" ", items.Select(i => i.Text));
                    // A batch is labelled with its last unit's language.
                    var from = items[^1].Lang;
                    var to = SettingsStore.Current.CaptionTranslate;
                    // If translation was turned off meanwhile, the dequeued units are dropped.
                    if (to.Length == 0) continue;
                    var line = text;
                    // When source and target languages match, the text is shown as it is.
                    if (from != to)
                    {
                        // Local translation needs Ollama installed with the configured model
                        // present; otherwise OneShotAsync is used.
                        var local = Ollama.Installed && Ollama.Models.Any(m => m.name == ModelOf("ollama"));
                        // Yalnız eski settings.json'ta kalmış seçim: yapay zekâ yoksa bekleyeceği çeviri de gelmeyecek
                        if (!local && Premium.Provider == "ollama")
                        { if (s.Error == null) { s.Error = L.T("Çeviri için yapay zekâ bulunamadı (Ollama ya da bağlı bir yapay zekâ gerekir).", "No AI available for translation (Ollama or a connected AI is needed)."); Ui.Post(() => Dock.Push("captions", CaptionState())); } }
                        else line = await TranslateLineAsync(line, from, to, s.TrContext.TakeLast(3).ToList(), local, s.Cts.Token) ?? line;
                    }
                    if (SettingsStore.Current.CaptionTranslate != to) continue;   // ararken dil değişti: eski dildeki çeviriyi ekrana yazma
                    // Context keeps the last six source texts, and only the last three go into the
                    // prompt.
                    s.TrContext.Add(text);
                    if (s.TrContext.Count > 6) s.TrContext.RemoveAt(0);
                    s.Tr.Add(Voice.CapUnits(line));
                    // Latency is measured from each unit's queue time, so a batch of three adds
                    // three samples.
                    s.TrCount += items.Count; s.TrMs += items.Sum(i => Environment.TickCount64 - i.At);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception x) { Log.Write("altyazı", "çeviri durdu: " + x.Message); }
    }

    /// <summary>Söylenen bir cümleyi hedef dile çevirir (önceki cümlelerle bağlam vererek).</summary>
    private async Task<string?> TranslateLineAsync(string text, string from, string to, List<string> before, bool local, CancellationToken ct)
    {
        // An unknown target code falls back to English in the prompt; the source is named only
        // when it is known and differs from the target.
        var name = CapLangName(to);
        var toName = name.Length > 0 ? name : "English";
        var src = CapLangName(from); var srcName = src.Length > 0 && src != toName ? " from " + src : "";
        var prompt = new StringBuilder();
        prompt.Append($"Translate a live subtitle (from a video, stream, call or song){srcName} into {toName}.\n\n");
        if (before.Count > 0)
            prompt.Append("The lines just before it, for context only (do not translate or repeat them):\n")
                  .Append(string.Join("\n", before.Select(b => "> " + b))).Append("\n\n");
        prompt.Append("Text to translate:\n").Append(text).Append("\n\n");
        prompt.Append($"Write it in natural, fluent {toName} the way a professional subtitler would: keep the meaning and tone, not word for word. ");
        prompt.Append("It may be an unfinished sentence or song lyrics; translate only what this text says, keep names as they are, add nothing. ");
        prompt.Append($"Reply with only the {toName} translation, no quotes or notes.");
        try
        {
            var res = local ? await Ollama.QuickAsync(ModelOf("ollama"), prompt.ToString(), ct)
                            : await OneShotAsync(prompt.ToString(), "");
            // An empty reply returns null, so the caller shows the untranslated text.
            if (string.IsNullOrWhiteSpace(res)) return null;
            // Removes a leading label such as "Translation:" and folds a multi-line reply into one
            // line before stripping surrounding quotes.
            res = Regex.Replace(res.Trim(), @"^(?:translation|çeviri|übersetzung|traduction|traducción|tradução|перевод)\s*:\s*", "", RegexOptions.IgnoreCase);
            res = string.Join(" ", res.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return res.Trim().Trim('"', '“', '”', '«', '»', '„');
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception x) { Log.Write("altyazı", "çevrilemedi: " + x.Message); return null; }
    }
}
