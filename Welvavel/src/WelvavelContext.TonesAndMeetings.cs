/*
 * Holds the English confirmation lines for each persona and the meeting-notes pipeline. ToneEn
 * maps an action kind and a persona to one or more candidate lines, and falls back to a plain
 * "Okay!". A session runs like this: MeetStart stores settings, opens the audio sources into the
 * session's mixer, stores the session in `meet` and starts MeetLoopAsync. The loop turns mixed
 * audio into timestamped lines until MeetStop sets the state to "finishing". Then
 * MeetSummarizeAsync summarizes, MeetFileAsync titles and files, and SaveMeetNote stores the note.
 * Every step changes `meet.State` and calls PushMeet, which sends a fresh MeetState snapshot to
 * the notes window.
 */
using System.Threading.Channels;

namespace Welvavel;

sealed partial class WelvavelContext : ApplicationContext
{
    /// <summary>Multi-variant confirmation lines, chosen by voice persona.</summary>
    static string[] ToneEn(string kind, string p, string x) => kind switch
    {
        "open" => p switch
        {
            "yakin" => new[] { $"Opening it right away, dear: {x} 💜", $"Here's {x}!" },
            "gamer" => new[] { $"{x} loaded, let's go! 🎮", $"{x} spawned, GG! ⚔️" },
            "kanka" => new[] { $"Done, buddy! Opening {x} 🚀", $"On it, buddy, {x} coming up!", $"Here you go, {x} is open!" },
            "standart" => new[] { $"Opening {x}." },
            "resmi" => new[] { $"Opening {x} for you." },
            _ => new[] { $"Okay, opening {x}! ✨", $"Yay, {x} is on its way!", $"Opening {x} right now!" },
        },
        "appNotFound" => p switch
        {
            "gamer" => new[] { $"\"{x}\" isn't on the map 🤔 Drag it onto the dock and I'll open it in one click next time!" },
            "kanka" => new[] { $"Buddy, I couldn't find anything called \"{x}\". Drag it onto the dock and I'll open it instantly next time!" },
            "resmi" => new[] { $"I couldn't find an app named \"{x}\". If you add it to the dock, I can open it directly." },
            _ => new[] { $"Hmm, I couldn't find an app called \"{x}\". Drag it onto the dock and I'll open it right away next time!" },
        },
        "pause" => p switch
        {
            "yakin" => new[] { "Paused the music; a little quiet does you good 🤍" },
            "gamer" => new[] { "Pause menu open ⏸" },
            "kanka" => new[] { "Music's stopped, buddy. Silence!" },
            "standart" or "resmi" => new[] { "Music paused." },
            _ => new[] { "Paused the music, a little quiet time 🤫" },
        },
        "play" => p switch
        {
            "yakin" => new[] { "The music's back, enjoy 🎶" },
            "gamer" => new[] { "Soundtrack's back, let's go! 🎧" },
            "kanka" => new[] { "Crank it up, buddy, the music's on! 🎧" },
            "standart" or "resmi" => new[] { "Music playing." },
            _ => new[] { "The music's back, dance time! 🎶" },
        },
        "next" => p switch
        {
            "gamer" => new[] { "Next track, skip! ⏭" },
            "standart" or "resmi" => new[] { "Skipped to the next song." },
            _ => new[] { "Next song coming up! ⏭", "Skipped! Let's see how this one is 🎶" },
        },
        "prev" => p switch
        {
            "standart" or "resmi" => new[] { "Back to the previous song." },
            _ => new[] { "Back to the previous one! ⏮" },
        },
        "nowPlaying" => p switch
        {
            "resmi" => new[] { $"Now playing: {x}." },
            _ => new[] { $"Now playing: {x} 🎵" },
        },
        "time" => p switch
        {
            "gamer" => new[] { $"It's {x}. Game time? 🎮" },
            "kanka" => new[] { $"It's {x}, buddy!" },
            "resmi" => new[] { $"It is {x}." },
            _ => new[] { $"It's {x}! ⏰" },
        },
        "date" => p switch
        {
            "resmi" => new[] { $"Today is {x}." },
            _ => new[] { $"Today is {x}! 📅" },
        },
        "timer" => p switch
        {
            "yakin" => new[] { $"Okay dear, I'll nudge you in {x} 💜" },
            "gamer" => new[] { $"Cooldown started: I'll ping you in {x} ⏱" },
            "kanka" => new[] { $"Got it, buddy, I'll nudge you in {x}!" },
            "resmi" => new[] { $"Reminder set: {x}." },
            "standart" => new[] { $"Reminder set ({x})." },
            _ => new[] { $"Okay, I'll remind you in {x}! ⏱", $"Noted, I'll nudge you in {x}! ⏰" },
        },
        "timerAt" => p switch
        {
            "gamer" => new[] { $"Quest set: I'll ping you at {x} 🎯" },
            "kanka" => new[] { $"Got it, buddy, I'll nudge you at {x}!" },
            "resmi" or "standart" => new[] { $"Reminder set for {x}." },
            _ => new[] { $"Okay, I'll remind you at {x}! ⏰" },
        },
        "shuffle" => new[] { p is "resmi" or "standart" ? "Shuffle mode changed." : "Shuffle switched, get ready for surprises! 🔀" },
        "nothingPlaying" => new[] { p == "resmi" ? "No music is playing right now." : "Nothing's playing right now. Want me to put something on? 🎧" },
        "volUp" => new[] { p is "resmi" or "standart" ? "Volume up." : "Turned it up! 🔊" },
        "volDown" => new[] { p is "resmi" or "standart" ? "Volume down." : "Turned it down 🔉" },
        "mute" => new[] { p is "resmi" or "standart" ? "Sound muted (or unmuted)." : "Muted! Say it again and I'll unmute 🔇" },
        "dndOn" => p switch
        {
            "yakin" => new[] { "Do Not Disturb is on; I'll lie down for a bit too 😴" },
            "gamer" => new[] { "Going AFK 😴" },
            "resmi" => new[] { "Do Not Disturb is on." },
            _ => new[] { "Do Not Disturb is on, I'm taking a little nap... 😴" },
        },
        "dndOff" => p switch
        {
            "gamer" => new[] { "Respawned! Notifications are back ☀" },
            "resmi" => new[] { "Do Not Disturb is off." },
            _ => new[] { "I'm awake! Notifications are back ☀" },
        },
        "focus" => p switch
        {
            "yakin" => new[] { $"Focusing for {x} minutes. You do your thing, I'll take care of the rest 💜" },
            "gamer" => new[] { $"{x}-minute boss fight started! I'll hold your notifications ⚔️" },
            "resmi" => new[] { $"A {x}-minute focus session has started. Notifications are muted." },
            "kanka" => new[] { $"Let's go, buddy, {x} minutes of full focus! I'll hold your notifications 💪" },
            _ => new[] { $"Focusing for {x} minutes! I'll hold your notifications 🎯" },
        },
        "focusStop" => p switch
        {
            "gamer" => new[] { "Quest complete, GG! 🏆" },
            "resmi" => new[] { "Focus mode has ended." },
            _ => new[] { "Focus mode's done. Nice work! 🙌" },
        },
        "calendarNone" => p switch
        {
            "resmi" => new[] { "No calendar is connected yet. You can add one in Settings → Calendar." },
            _ => new[] { "You haven't connected a calendar yet. Add one in Settings → Calendar and I'll always know your schedule! 📅" },
        },
        "calendarEmpty" => p switch
        {
            "resmi" => new[] { $"There are no events on your calendar {x}." },
            "kanka" => new[] { $"Your calendar's totally empty {x}, buddy. Enjoy! 🌴" },
            "gamer" => new[] { $"Your calendar's empty {x}. Free roam day! 🎮" },
            _ => new[] { $"No events on your calendar {x}. An easy day! ☀" },
        },
        "settings" => p switch
        {
            "kanka" => new[] { $"Opening {x}, buddy. Go tinker!" },
            "standart" or "resmi" => new[] { $"Opening {x}." },
            _ => new[] { $"Opening {x}! You can adjust things there ✨" },
        },
        "folder" => p switch
        {
            "kanka" => new[] { $"Your {x} folder's open, buddy!" },
            "standart" or "resmi" => new[] { $"Opening the {x} folder." },
            _ => new[] { $"I opened your {x} folder! 📁" },
        },
        "folderNotFound" => p switch
        {
            "resmi" => new[] { $"I couldn't find a folder named \"{x}\"." },
            _ => new[] { $"Hmm, I couldn't find a folder called \"{x}\". Want to try the file finder (magnifier)?" },
        },
        "welvavelSettings" => new[] { p is "resmi" or "standart" ? "Opening my settings." : "Here are my settings! ⚙" },
        "calc" => new[] { p is "resmi" or "standart" ? "Opening the calculator." : "My calculator's ready! 🧮" },
        "find" => new[] { p is "resmi" or "standart" ? "Opening the file finder." : "Let's find it! 🔍" },
        "mail" => new[] { p is "resmi" or "standart" ? "Opening your inbox." : "Here's your mail! ✉" },
        "mailNew" => new[] { p is "resmi" or "standart" ? "Opening a new mail." : "Let's write! ✍" },
        _ => new[] { "Okay!" },
    };

    // ===================================================================
    // Meet notes
    // ===================================================================

    /// <summary>The notes window's snapshot: live lines/summary/folder suggestion while a
    /// session is running, then a done session's result, else idle.</summary>
    object MeetState()
    {
        // Reads `meet` once into a local, so every field of the snapshot describes the same
        // session even if a new one is assigned meanwhile.
        var m = meet;
        // Timestamps are cast to whole seconds, which truncates: a line at 12.7 s is sent as 12.
        // With no session the list is empty, not null.
        var lines = m?.Lines.Select(l => new { at = (int)l.At, text = l.Text }).ToList()
                    ?? new();
        // The idle defaults are empty strings, an empty list, 0 and a null folder. The window
        // therefore gets the same shape whether or not a session exists.
        return new
        {
            state = m?.State ?? "idle",
            startedAt = m?.Started is { } at ? new DateTimeOffset(at).ToUnixTimeMilliseconds() : 0L,
            lines,
            summary = m?.Summary ?? "",
            todos = m?.Todos ?? new List<string>(),
            noteId = m?.NoteId ?? "",
            error = m?.Error ?? "",
            title = m?.Title ?? "",
            folder = m is null ? null : new { id = m.FolderId, name = m.FolderName, created = m.FolderNew, suggestedId = m.SuggestId, suggestedName = m.SuggestName },
            autoFolder = SettingsStore.Current.MeetAutoFolder,
            notesSaved = MeetStore.Count,
            app = m?.App ?? "",
            installed = Voice.Installed,
            installing = voiceSetup,
            mic = SettingsStore.Current.MeetNotesMic,
            lang = SettingsStore.Current.MeetNotesLang,
        };
    }

    /// <summary>
    /// MeetState is evaluated inside the posted action, so the window gets the state as it is when
    /// the action runs, not when PushMeet was called.
    /// </summary>
    void PushMeet() => Ui.Post(() => Dock.Push("meetNotes", MeetState()));

    /// <summary>Start a session. Opens the computer's audio and/or mic or says why not.
    /// The speech package is installed on demand.</summary>
    object MeetStart(bool mic, string lang, bool? autoFolder)
    {
        // Non-premium callers get an exception whose localized message explains why.
        if (!Premium.Active) throw new InvalidOperationException(L.T("Toplantı notları Welvavel Premium'da.", "Meeting notes are part of Welvavel Premium."));
        // A session that is still active is returned as it is, so a repeated start never opens a
        // second set of audio sources. Sessions in "done" or "error" can be replaced.
        if (meet is { State: "recording" or "finishing" or "summarizing" }) return MeetState();
        // Preferences are saved before the install check, so they persist even when this call only
        // triggers setup. An unknown language code falls back to "auto". A null autoFolder leaves
        // that setting unchanged.
        SettingsStore.Update(s => { s.MeetNotesMic = mic; s.MeetNotesLang = lang == "auto" || L.Codes.Contains(lang) ? lang : "auto"; if (autoFolder is { } f) s.MeetAutoFolder = f; });
        // No session is created while the speech package is missing. The caller has to call
        // MeetStart again after setup finishes.
        if (!Voice.Installed)
        {
            // Setup runs in the background, and the window is refreshed when it completes so it
            // can show that the package is now installed.
            _ = Task.Run(async () => { await VoiceSetupAsync(); PushMeet(); });
            return MeetState();
        }
        // MeetingWatch.Detect may return null. The snapshot and the saved note both turn a null
        // App into an empty string.
        var m = new MeetSession { Lang = SettingsStore.Current.MeetNotesLang, App = MeetingWatch.Detect() };
        // Computer audio always feeds the mixer's A input.
        m.Sys = RecAudioSource.OpenPcm(computer: true, sink: m.Mix.AddA);
        // The mic takes input B only when computer audio opened. Otherwise it takes A, so a lone
        // source is always on A.
        if (mic) m.Mic = RecAudioSource.OpenPcm(computer: false, sink: m.Sys is not null ? m.Mix.AddB : m.Mix.AddA);
        // Two is true only when both sources opened.
        m.Mix.Two = m.Sys is not null && m.Mic is not null;
        // Throws before `meet` is assigned, so a failed start leaves the previous session visible.
        if (m.Sys is null && m.Mic is null) throw new InvalidOperationException(L.T("Ses alınamadı: hoparlör ya da mikrofon bulunamadı.", "Couldn't capture audio: no speaker or microphone found."));
        // Assigned before the loop starts, so MeetStop and the snapshot see the new session
        // immediately.
        meet = m;
        Log.Write("toplantı notları", $"başladı (mikrofon {(m.Mic is not null ? "açık" : "kapalı")}, dil {m.Lang}{(m.App is not null ? ", " + m.App : "")})");
        m.Loop = Task.Run(() => MeetLoopAsync(m));
        PushMeet();
        return MeetState();
    }

    /// <summary>Stop the recording; the loop's drain step transcribes what's left and the
    /// pipeline continues with the summary.</summary>
    object MeetStop()
    {
        // Only a recording session can be stopped. In any other state this just returns the
        // snapshot. The loop notices the change at its next one-second tick.
        if (meet is { State: "recording" } m) { m.State = "finishing"; PushMeet(); }
        return MeetState();
    }

    /// <summary>
    /// Runs for the whole session on a pool thread. It owns the audio buffer and the running
    /// timestamp, and it is the only code that moves the state past "finishing".
    /// </summary>
    async Task MeetLoopAsync(MeetSession m)
    {
        var pending = new List<float>();           // mixed 16 kHz mono, not yet transcribed
        double at = 0;                             // seconds since recording start (timestamps)
        try
        {
            var engine = VoiceEngine();
            while (true)
            {
                // Polls once a second, so stopping takes effect within about a second, and the
                // mixer's buffer is emptied at that rate.
                await Task.Delay(1000);
                // The state is read once per tick, so disposal and the drain rule below agree even
                // if the state changes mid-iteration.
                bool finishing = m.State == "finishing";
                if (finishing)
                {
                    // Stop capturing; what's already buffered is drained below.
                    m.Sys?.Dispose(); m.Mic?.Dispose();
                }
                // Appends whatever the mixer has collected since the previous tick.
                pending.AddRange(m.Mix.Take());
                // ~25 s windows; while finishing, drain everything that's left (a tail under
                // half a second is not worth a Whisper round trip).
                while (pending.Count >= 25 * 16000
                       || (finishing && pending.Count > 16000 / 2))
                {
                    // Cut at the quietest spot between 18 and 27 s so a word isn't split
                    // between two chunks.
                    int cut = pending.Count >= 25 * 16000
                        ? QuietCut(pending, 18 * 16000, Math.Min(pending.Count, 27 * 16000))
                        : pending.Count;
                    // The chunk is copied out and removed from the front, so `pending` always
                    // starts at time `at`.
                    var chunk = pending.GetRange(0, cut).ToArray();
                    pending.RemoveRange(0, cut);
                    // `at` advances for every chunk, including skipped silent ones, so later lines
                    // keep their true offsets. Example: chunks of 22 s (silent) and then 24 s give
                    // the second line a stamp of 22.
                    double start = at;
                    at += cut / 16000d;
                    // Silent chunks are dropped without a line and without adding to Heard.
                    if (Rms(chunk) < 0.004) continue;          // silence: skip the round trip
                    var line = await engine.TranscribeLongAsync(chunk, m.Lang);
                    // A null result skips the chunk, but its duration still counts toward `at`.
                    if (line is null) continue;
                    m.Lines.Add((start, line.Text));
                    // Heard counts only the audio that produced a line.
                    m.Heard += cut / 16000d;
                    PushMeet();
                }
                // Leaves only after the drain loop has run. A leftover tail of 8,000 samples (0.5
                // s) or fewer is dropped.
                if (finishing) break;
                // Guard: nothing heard for four hours ends the recording.
                if (m.Lines.Count == 0 && DateTime.Now - m.Started > TimeSpan.FromHours(4)) m.State = "finishing";
            }
            // The four-hour guard also ends here, through "finishing". Either way, the summary
            // runs next.
            m.State = "summarizing";
            VoiceIdleCheck();
            // The window sees "summarizing" before the model calls start, because they can take a
            // while.
            PushMeet();
            await MeetSummarizeAsync(m);
            // Also reached when MeetSummarizeAsync returned early with an Error set, so a session
            // can be "done" and still carry a message.
            m.State = "done";
        }
        catch (Exception ex)
        {
            // Any failure in capture, transcription, summary or storage lands here.
            Log.Write("toplantı notları", "hata: " + ex.Message);
            m.Error = ex.Message;
            // If lines were collected, the session still counts as done; "error" means nothing
            // usable was captured.
            m.State = m.Lines.Count > 0 ? "done" : "error";
            // An empty NoteId means the transcript was not saved yet. This keeps a note that was
            // already stored from being saved twice.
            if (m.Lines.Count > 0 && m.NoteId.Length == 0) SaveMeetNote(m);   // keep the transcript
        }
        finally
        {
            // Releases the sources on every exit path, including an exception during recording,
            // and sends the final state.
            m.Sys?.Dispose(); m.Mic?.Dispose();
            PushMeet();
        }
    }

    /// <summary>The summary call and the note save. On any failure the transcript is
    /// still saved.</summary>
    async Task MeetSummarizeAsync(MeetSession m)
    {
        // No note is saved here; the loop then marks the session "done" with this message.
        if (m.Lines.Count == 0) { m.Error = L.T("Konuşma duyulmadı; not oluşturulmadı.", "No speech was heard, so no note was made."); return; }
        // Each line is prefixed with its MeetStamp time, so the model sees when things were said.
        string transcript = string.Join("\n", m.Lines.Select(l => $"[{MeetStamp(l.At)}] {l.Text}"));
        // A transcript with hardly any words, or one stuck in a loop, isn't summarized;
        // it's saved as it is.
        string content = string.Join(" ", m.Lines.Select(l => l.Text));
        // Counts runs of two or more letters or digits: "ok, yes I" gives 2. Fewer than 12 such
        // words, or a transcript that Voice.Degenerate flags, is saved without a summary.
        if (System.Text.RegularExpressions.Regex.Matches(content, @"[\p{L}\p{N}]{2,}").Count < 12 || Voice.Degenerate(content))
        {
            m.Error = L.T("Konuşma anlaşılır biçimde yazıya dökülemedi, bu yüzden özet çıkarmadım; döküm kaydedildi. Dinlenecek sesi (bilgisayarın sesi, mikrofon) ve konuşma dilini kontrol edip yeniden dene.",
                          "The conversation couldn't be transcribed clearly, so I didn't make a summary; the transcript was saved. Check the audio source (computer sound, microphone) and the spoken language, then try again.");
            Log.Write("toplantı notları", "döküm anlamsız; özet çıkarılmadı");
            SaveMeetNote(m);
            return;
        }
        // The prompt asks for the answer in the app's current language, whatever language the
        // meeting was transcribed in.
        string lang = LangName(L.Code);
        string ask = $"Aşağıda bir toplantının otomatik olarak yazıya dökülmüş hâli var (konuşmacılar ayrılmamış, yazıya dökmede hatalar olabilir). " +
                     $"Cevabı {lang} yaz. Tam olarak üç başlık kullan, her başlık \"## \" ile başlasın: önce özet (3-6 madde), sonra alınan kararlar, " +
                     $"en son yapılacak işler. Başlıkları {lang} yaz. Maddeler \"- \" ile başlasın; yapılacak işlerde kimin neyi ne zamana kadar yapacağı " +
                     $"belliyse yaz. Karar ya da iş yoksa o başlığın altına tek madde olarak yok de. Başka bir şey ekleme.";
        string summary;
        try
        {
            // Transcripts up to 14,000 characters go in one call.
            if (transcript.Length > 14000)
            {
                // Long transcript: summarize 10,000-character slices, then merge the slice
                // summaries with one more call.
                var parts = new List<string>();
                // Example: 25,000 characters give slices at 0, 10,000 and 20,000 of 10,000, 10,000
                // and 5,000 characters, so four model calls in all with the merge. Slices can cut
                // a line in the middle.
                for (int i = 0; i < transcript.Length; i += 10000)
                {
                    string slice = transcript.Substring(i, Math.Min(10000, transcript.Length - i));
                    parts.Add(await OneShotAsync(
                        "Bu, bir toplantı dökümünün bir bölümü. " + lang + " olarak 5-10 kısa maddede önemli noktaları, kararları ve işleri çıkar. Sadece maddeleri yaz.\n\n" + slice, ""));
                }
                // The merge call receives the slice bullet lists, not the transcript.
                summary = await OneShotAsync(ask + "\n\n--- TOPLANTI NOTLARI (bölüm bölüm) ---\n" + string.Join("\n", parts) + "\n--- SON ---", "");
            }
            else
            {
                // Short path: the full transcript goes in one call.
                summary = await OneShotAsync(ask + "\n\n--- DÖKÜM ---\n" + transcript + "\n--- SON ---", "");
            }
            // A summary stuck in a loop gets one more try, told to skip the garbled parts.
            if (Voice.Degenerate(summary))
            {
                Log.Write("toplantı notları", "özet döngüye girdi, yeniden deneniyor");
                string ask2 = ask + " Dökümde anlaşılmayan, anlamsız ya da aynı kelimenin tekrar ettiği yerleri yok say; yalnızca gerçekten konuşulanları yaz.";
                // The retry never uses the slice path. A long transcript is cut to its first
                // 14,000 characters.
                summary = await OneShotAsync(ask2 + "\n\n--- DÖKÜM ---\n" + (transcript.Length > 14000 ? transcript[..14000] : transcript) + "\n--- SON ---", "");
                if (Voice.Degenerate(summary))
                {
                    m.Error = L.T("Özet anlamlı çıkmadı; döküm kaydedildi. Toplantı hakkında soru sorarak bilgi alabilirsin.",
                                  "The summary didn't come out right; the transcript was saved. You can still ask questions about the meeting.");
                    SaveMeetNote(m);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Any error from a model call still saves the transcript. MeetFileAsync is skipped, so
            // the note has no title or folder.
            m.Error = L.T("Özet çıkarılamadı: ", "Couldn't make a summary: ") + ex.Message;
            SaveMeetNote(m);
            return;
        }
        // Trimmed before the to-dos are extracted.
        m.Summary = summary.Trim();
        m.Todos = MeetStore.TodosOf(m.Summary);
        // Runs before saving, so the title and any created folder are stored in the note.
        await MeetFileAsync(m);
        SaveMeetNote(m);
    }

    /// <summary>The second pass: a short title for the note and (when the auto-folder
    /// setting is on) a folder, preferring an existing one the note plainly fits. If
    /// nothing fits, a new one is created. The auto-folder setting switches this off.</summary>
    async Task MeetFileAsync(MeetSession m)
    {
        // Read once, so the prompt and the parsing below agree even if the setting changes during
        // the call.
        bool auto = SettingsStore.Current.MeetAutoFolder;
        var folders = MeetStore.Folders();
        string lang = LangName(L.Code);
        // The prompt always asks for a title line. When auto-folder is on, it also asks for a
        // folder line: an existing name copied exactly, or a new name marked with a leading +.
        // With no folders yet, it asks only for a + name.
        string ask = $"Aşağıda bir toplantının özeti var. Yalnızca şu satırları yaz, başka hiçbir şey yazma:\n" +
                     $"BAŞLIK: toplantının konusunu anlatan kısa bir başlık ({lang}, en çok 6 kelime)\n" +
                     (auto
                        ? folders.Count > 0
                            ? $"KLASÖR: şu klasörlerden bu toplantının konusuna açıkça uyan varsa adını aynen yaz: {string.Join(", ", folders.Select(f => "\"" + f.Name + "\""))}. Hiçbiri uymuyorsa konuyu anlatan 1-3 kelimelik yeni bir klasör adı ({lang}) yaz ve başına + koy (ör. +Pazarlama).\n"
                            : $"KLASÖR: + ve ardından toplantının konusunu anlatan 1-3 kelimelik genel bir klasör adı ({lang}), ör. +Pazarlama\n"
                        : "")
                     + "\n--- ÖZET ---\n" + m.Summary + "\n--- SON ---";
        string raw;
        // A failed call is only logged. The note is then saved untitled and unfiled.
        try { raw = await OneShotAsync(ask, ""); }
        catch (Exception ex) { Log.Write("toplantı notları", "başlık/klasör çıkarılamadı: " + ex.Message); return; }
        // Blank lines are dropped, so the positional fallbacks below count only non-empty lines.
        var lines = raw.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // Finds the first line that starts with any of the keys (case-insensitive) and returns the
        // text after them, without leading colons, spaces or dashes. If no key line has a value,
        // it falls back to the non-empty line at index fb, stripped of bullet characters.
        string Field(string keys, int fb)
        {
            foreach (var line in lines)
                foreach (var k in keys.Split('|'))
                    if (line.StartsWith(k, StringComparison.OrdinalIgnoreCase))
                    { var v = line[k.Length..].TrimStart(':', ' ', '-'); if (v.Length > 0) return v; }
            return fb < lines.Count ? lines[fb].TrimStart('-', '•', '*', ' ') : "";
        }
        string title = Field("BAŞLIK|BASLIK|TITLE", 0);
        // Example: a 90-character title is cut to its first 70 characters, trimmed, and given an
        // ellipsis. An empty answer leaves the title unchanged.
        if (title.Length > 0) m.Title = title.Length > 70 ? title[..70].Trim() + "…" : title;
        if (!auto) return;
        // The folder keys cover the Turkish spelling, the form without the special character, and
        // English.
        string folder = Field("KLASÖR|KLASOR|FOLDER", 1);
        // The + hint is only logged. Any name that matches no existing folder is created either
        // way.
        bool createHinted = folder.StartsWith('+');
        folder = folder.TrimStart('+', ' ');
        // An empty name or one over 40 characters leaves the note unfiled.
        if (folder.Length > 40 || folder.Length == 0) return;     // implausible answer: no folder
        var existing = MeetStore.FolderByName(folder);
        // An existing folder is only suggested through SuggestId and SuggestName. FolderId stays
        // unset, so the saved note is not filed in it.
        if (existing is not null) { m.SuggestId = existing.Id; m.SuggestName = existing.Name; }
        else { var created = MeetStore.FolderAdd(folder); m.FolderId = created.Id; m.FolderName = created.Name; m.FolderNew = true; }
        // The log records whether a folder was created or only suggested, and notes when the reply
        // lacked the + marker.
        Log.Write("toplantı notları", "klasör: " + (m.FolderNew ? "yeni" : "öneri") + (createHinted ? "" : " (+ yoktu)"));
    }

    void SaveMeetNote(MeetSession m)
    {
        // Duration runs from the start to the moment of saving, so it includes the summary time.
        // It is rounded and never below 1. Example: 40 s is 0.67, which rounds to 1. Math.Round
        // rounds halves to even, so 2.5 becomes 2.
        int minutes = Math.Max(1, (int)Math.Round((DateTime.Now - m.Started).TotalMinutes));
        // Lists are copied into the note, so later changes to the session don't alter it. Folder
        // gets only a created folder, never a suggested one.
        var note = MeetStore.Add(new MeetNote
        {
            Title = m.Title,
            Started = new DateTimeOffset(m.Started).ToUnixTimeSeconds(),
            Minutes = minutes,
            App = m.App ?? "",
            Summary = m.Summary,
            Todos = m.Todos.ToList(),
            Folder = m.FolderId,
            Lines = m.Lines.Select(l => new MeetLine { At = l.At, Text = l.Text }).ToList(),
        });
        // Setting NoteId marks the session as saved, so the loop's error path does not store the
        // note a second time.
        m.NoteId = note.Id;
        Log.Write("toplantı notları", $"not kaydedildi ({m.Lines.Count} satır, {minutes} dk)");
    }

    /// <summary>
    /// Lines use the same shape as the live snapshot, with timestamps truncated to whole seconds,
    /// so saved and live notes render alike.
    /// </summary>
    object MeetNoteDto(MeetNote n) => new
    {
        id = n.Id, title = n.Title, started = n.Started, minutes = n.Minutes, app = n.App,
        summary = n.Summary, todos = n.Todos, folder = n.Folder,
        lines = n.Lines.Select(l => new { at = (int)l.At, text = l.Text }).ToList(),
    };

}
