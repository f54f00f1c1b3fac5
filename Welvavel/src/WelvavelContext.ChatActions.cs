/*
 * Handles the assistant side of chat. OnClaude forwards streaming events to the dock. On "done" it
 * runs the actions tagged in the reply through RunActions and pushes one final message carrying
 * status lines, collected commands, choices, an optional handoff and any feature panel. The fields
 * answerSources, featurePanel and featureQuery are filled during the reply and read and cleared on
 * "done". RunCommand runs one command string in PowerShell. WelvavelDataAsync builds a
 * size-limited block of app data, picked by keyword regexes, for the model's context. ExitApp
 * tears down services before ending the message loop.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
	private void OnClaude(string type, object data)
	{
		switch (type)
		{
			case "sources":
				// Stored rather than pushed, and attached to the next "done" message. If data is
				// not a List<string>, the `as` cast stores null.
				answerSources = data as List<string>;
				return;
			case "delta":
				Dock.Push("claude", new { type, text = data });
				return;
			case "session":
				Dock.Push("claude", new { type, session = data });
				return;
			case "tool":
				Dock.Push("claude", new { type, tool = data });
				return;
			case "model":
				// The key pairs the provider with its configured model. The reported model name is
				// saved and the AI status is pushed only when it differs from the saved one, so
				// repeats cost nothing.
				var key = "claude:" + SettingsStore.Current.ModelFor("claude");
				if (SettingsStore.Current.ModelSeen.GetValueOrDefault(key) == (string)data) return;
				SettingsStore.Update(s => s.ModelSeen[key] = (string)data);
				Dock.Push("ai", AiStatus());
				return;
			case "done":
				var text = (string)data;
				var commands = new List<string>();
				// With AllowActions off, no action runs and extras starts empty, but choices and
				// handoff are still parsed from the same text.
				var extras = SettingsStore.Current.AllowActions ? RunActions(text, commands) : new List<string>();
				var actions = ClaudeService.Actions(text);
				// Choices come from every "secenek" tag. They are trimmed, empty or
				// over-60-character ones are dropped, duplicates are removed and at most 4 are
				// kept in order; e.g. " A ", "A", "" gives ["A"].
				var choices = actions.Where(t => t.Item1 == "secenek").SelectMany(t => t.Item2).Select(c => c.Trim())
					.Where(c => c.Length > 0 && c.Length <= 60).Distinct().Take(4).ToList();
				// A handoff target is offered only when a "devam" tag exists and Premium is
				// active; otherwise it stays null.
				var handoff = actions.Any(t => t.Item1 == "devam") && Premium.Active ? Persona.Handoff(Premium.Provider) : null;
				bool local = false;
				// Sources are placed first among the status lines, e.g. ["a","b"] gives "🔎 a · b",
				// and are then cleared so they cannot attach to a later answer.
				if (answerSources is { Count: > 0 } sources) extras.Insert(0, "🔎 " + string.Join(" · ", sources));
				answerSources = null;
				// The panel chosen by an "ozellik" action is captured and then cleared, so a later
				// reply does not reopen it.
				var panel = featurePanel;
				var query = featureQuery;
				featurePanel = null; featureQuery = null;
				Dock.Push("claude", new { type, text, extras, commands, choices, handoff, local, panel, query });
				return;
			default:
				Dock.Push("claude", new { type, data });
				return;
		}
	}

	/// <summary>Etiketlerden gelen eylemleri çalıştırır; tüm eylemlerin çıkışı, üretilen komutlar ayrı.</summary>
	private List<string> RunActions(string text, List<string> commands)
	{
		// Each tag is handled on its own: an exception in one adds "✗ name: message" and the loop
		// continues with the next tag.
		var extras = new List<string>();
		// Reset first so that only an "ozellik" tag in this reply sets a panel; if several
		// succeed, the last one wins.
		featurePanel = null; featureQuery = null;
		foreach (var (name, data) in ClaudeService.Actions(text))
		{
			try
			{
				// Takes the first argument, or "" when the tag has none, so the cases below never
				// see null.
				var d = data.ElementAtOrDefault(0) ?? "";
				switch (name)
				{
					case "ac":
						var app = Apps.FindByName(d);
						if (app == null) { extras.Add(L.T($"✗ \"{d}\" bulunamadı", $"✗ \"{d}\" not found")); break; }
						Apps.Open(app.Value.path); extras.Add(L.T($"✓ {app.Value.name} açıldı", $"✓ {app.Value.name} opened")); break;
					case "ayarlar":
						// The "ms-settings:" prefix is stripped and only lowercase letters, digits
						// and hyphens are accepted; e.g. "MS-SETTINGS:Display" becomes "display".
						// An empty page opens the Settings home.
						var page = d.Trim().ToLowerInvariant().Replace("ms-settings:", "");
						if (!Regex.IsMatch(page, @"^[a-z0-9-]*$")) { extras.Add(L.T("✗ ayar sayfası anlaşılmadı", "✗ unknown settings page")); break; }
						Process.Start(new ProcessStartInfo("ms-settings:" + page) { UseShellExecute = true });
						extras.Add(page.Length == 0 ? L.T("✓ Ayarlar açıldı", "✓ Settings opened") : L.T($"✓ Ayarlar › {page} açıldı", $"✓ Settings › {page} opened"));
						break;
					case "komut":
						if (!SettingsStore.Current.AllowCommands) { extras.Add(L.T("✗ komut çalıştırma kapalı (Ayarlar → Yapay zekâ)", "✗ running commands is off (Settings → AI)")); break; }
						// Commands are only collected here, never run; they go out in the "done"
						// message's commands list.
						if (d.Length > 0) commands.Add(d);
						break;
					case "cal":
						if (d.Trim().Length < 2) break;
						// Titles shorter than 2 characters after trimming are ignored without a
						// message. A second argument of "spotify", in any case, picks Spotify;
						// anything else passes "".
						PlayAsync(d.Trim(), data.ElementAtOrDefault(1)?.Trim().ToLowerInvariant() == "spotify" ? "spotify" : "");
						extras.Add(L.T("♪ açılıyor: " + d.Trim(), "♪ opening: " + d.Trim())); break;
					case "web":
						// Only absolute http or https addresses are opened, using the normalized
						// AbsoluteUri.
						if (!Uri.TryCreate(d, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) { extras.Add(L.T("✗ geçersiz adres", "✗ invalid address")); break; }
						OpenExternal(u.AbsoluteUri);
						extras.Add(L.T($"✓ {u.Host} açıldı", $"✓ {u.Host} opened")); break;
					case "klasor":
						var folder = KnownFolder(d);
						if (folder == null || !Directory.Exists(folder)) { extras.Add(L.T($"✗ \"{d}\" klasörü yok", $"✗ no \"{d}\" folder")); break; }
						Process.Start("explorer.exe", "\"" + folder + "\"");
						extras.Add(L.T($"✓ {d} açıldı", $"✓ {d} opened")); break;
					case "zamanlayici":
						// Minutes may use a comma decimal and must fall in (0, 10080], i.e. at
						// most 7 days. The due time is in Unix seconds, as with "hatirlat"; e.g.
						// "1,5" gives a reminder 90 seconds ahead.
						if (!double.TryParse(d.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var min) || min <= 0 || min > 10080) { extras.Add(L.T("✗ süre anlaşılmadı", "✗ couldn't understand the duration")); break; }
						var zMsg = data.ElementAtOrDefault(1);
						var label = zMsg is { Length: > 0 } ? zMsg : L.T("Süre doldu!", "Time's up!");
						hub.AddReminder(Time.Now + (long)(min * 60), label);
						extras.Add(L.T("⏱ " + FormatMinutes(min) + " sonra hatırlatacağım", "⏱ reminder in " + FormatMinutes(min))); break;
					case "hatirlat":
						var at = ParseWhen(d);
						if (at == null) { extras.Add(L.T("✗ saat anlaşılmadı", "✗ couldn't understand the time")); break; }
						var hMsg = data.ElementAtOrDefault(1);
						hub.AddReminder(new DateTimeOffset(at.Value).ToUnixTimeSeconds(), hMsg is { Length: > 0 } ? hMsg : L.T("Hatırlatma", "Reminder"));
						// The Turkish confirmation is formatted with Tr and the English one with
						// L.Culture.
						extras.Add(L.T("⏰ " + at.Value.ToString("d MMMM HH:mm", Tr) + " için kuruldu", "⏰ set for " + at.Value.ToString("MMMM d, HH:mm", L.Culture))); break;
					case "ayar":
						extras.Add(ApplyChatSetting(d, data.ElementAtOrDefault(1) ?? "")); break;
					case "ozellik":
						var fe = Features.Get(d);
						if (fe == null || !fe.Panel) { extras.Add(L.T($"✗ \"{d}\" diye bir özelliğim yok", $"✗ no feature called \"{d}\"")); break; }
						if (!Features.TryAction(fe, data.ElementAtOrDefault(1) ?? "", out var query))
						{ extras.Add(L.T($"✗ {Features.Name(fe)}: bu işi yapamıyorum", $"✗ {Features.Name(fe)}: can't do that")); break; }
						featurePanel = fe.Id; featureQuery = query;
						extras.Add("✓ " + Features.Name(fe));
						break;
					case "rahatsizetme":
						// Any value starting with "a" in any case, such as "aç", turns
						// do-not-disturb on; everything else, such as "kapat", turns it off.
						var dndOn = d.StartsWith("a", StringComparison.OrdinalIgnoreCase);
						SetDnd(dndOn);
						extras.Add(dndOn ? L.T("🌙 rahatsız etmeyin açık", "🌙 do not disturb on") : L.T("☀ rahatsız etmeyin kapalı", "☀ do not disturb off"));
						break;
					case "toplanti":
						var m = MeetStore.Get(d.Trim());
						if (m == null) { extras.Add(L.T("✗ toplantı notu bulunamadı", "✗ meeting note not found")); break; }
						Dock.Push("meetOpen", new { id = m.Id });
						extras.Add("📋 " + (m.Title.Length > 0 ? m.Title : MeetStore.DateOf(m)));
						break;
					case "muzik":
						// Unknown words, including English ones such as "play", fall through to
						// "toggle".
						var what = d.ToLowerInvariant() switch
						{
							"oynat" => "play", "duraklat" => "pause", "sonraki" => "next",
							"onceki" or "önceki" => "prev", "karistir" or "karıştır" => "shuffle",
							"tekrar" => "repeat", _ => "toggle"
						};
						media.Control(what);
						extras.Add("♪ " + d);
						break;
				}
			}
			catch (Exception e) { extras.Add("✗ " + name + ": " + e.Message); Log.Write("eylem", name + ": " + e.Message); }
		}
		// All status lines from this reply are logged together, joined with " | ".
		if (extras.Count > 0) Log.Write("eylem", string.Join(" | ", extras));
		return extras;
	}

	/// <summary>Onaylanan komutu PowerShell'de çalıştırır; 60 saniyede bitmezse durdurur.</summary>
	private static async Task<object> RunCommand(string command)
	{
		// AllowCommands is checked again here because it is read when the command runs, not when
		// it was collected.
		if (string.IsNullOrWhiteSpace(command)) throw new Exception(L.T("Komut boş.", "The command is empty."));
		if (!SettingsStore.Current.AllowCommands) throw new Exception(L.T("Komut çalıştırma kapalı (Ayarlar → Yapay zekâ).", "Running commands is off (Settings → AI)."));
		Log.Write("komut", "onaylandı ve çalıştırılıyor: " + command);
		var psi = new ProcessStartInfo("powershell.exe")
		{
			RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
			StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
			WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
		};
		// Each element is passed as a separate argument. The prefix switches PowerShell's console
		// output to UTF-8 to match the UTF-8 decoding of the redirected streams.
		foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", "[Console]::OutputEncoding = [Text.Encoding]::UTF8; " + command })
			psi.ArgumentList.Add(arg);
		using var p = Process.Start(psi) ?? throw new Exception(L.T("PowerShell başlatılamadı.", "Couldn't start PowerShell."));
		// Both streams are read before waiting, so a full output pipe cannot keep the process from
		// exiting.
		var outTask = p.StandardOutput.ReadToEndAsync();
		var errTask = p.StandardError.ReadToEndAsync();
		using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
		bool timedOut = false;
		// On timeout the whole process tree is killed; the awaited reads then finish once the
		// pipes close.
		try { await p.WaitForExitAsync(cts.Token); }
		catch (OperationCanceledException)
		{
			timedOut = true;
			try { p.Kill(true); } catch { }
		}
		var stdout = await outTask;
		var stderr = await errTask;
		var output = (stdout + "\n" + stderr).Trim();
		if (timedOut) output = (output + "\n(60 saniyede bitmedi, durduruldu)").Trim();
		// Output is capped at 3000 characters, with "…" appended after a cut.
		if (output.Length > 3000) output = output[..3000] + "\n…";
		// Success requires that the process finished in time and exited with code 0.
		bool ok = !timedOut && p.ExitCode == 0;
		Log.Write("komut", ok ? "bitti" : "hata ile bitti (çıkış " + (timedOut ? "zaman aşımı" : p.ExitCode.ToString()) + ")");
		return new { ok, output };
	}

	private async Task<object> Handoff(string transcript, string question, string sessionId)
	{
		var provider = Premium.Provider;
		// The transcript, with a lead-in, is used when present; otherwise the bare question is
		// used. Either way it is capped at 1800 characters before URL encoding.
		var prompt = transcript.Length > 0
			? L.T("Welvavel'le şu konuyu konuşuyorduk, buradan devam edelim:\n\n" + transcript, "I was talking with Welvavel about this; let's continue from here:\n\n" + transcript)
			: question;
		if (prompt.Length > 1800) prompt = prompt[..1800] + "…";
		switch (provider)
		{
			case "claude":
				// If the desktop app cannot open the session, control leaves the switch and the
				// web link below is used instead.
				if (await claude.OpenInDesktopAsync(sessionId)) return new { text = L.T("Sohbet Claude uygulamasında açılıyor.", "Opening the chat in the Claude app.") };
				break;
			case "openai":
				OpenExternal("https://chatgpt.com/?q=" + Uri.EscapeDataString(prompt));
				return new { text = L.T("ChatGPT'yi bu konuyla açtım.", "I opened ChatGPT with this topic.") };
			default:
				// Every other provider, Gemini included, gets the prompt via the clipboard,
				// because the Gemini page is opened without a query.
				Clipboard.SetText(prompt);
				OpenExternal("https://gemini.google.com/app");
				return new { text = L.T("Konuşmayı panoya kopyaladım; Gemini'ye yapıştırman yeterli (Ctrl+V).", "I copied the conversation; just paste it into Gemini (Ctrl+V).") };
		}
		OpenExternal("https://claude.ai/new?q=" + Uri.EscapeDataString(prompt));
		return new { text = L.T("Claude'u bu konuyla açtım.", "I opened Claude with this topic.") };
	}

	private static string Recommended(string provider, List<ModelInfo> models)
	{
		// Returns the first preferred id that appears in the list, using the Gemini list for
		// "gemini" and the OpenAI list otherwise. When none matches, models[0] is read, so the
		// list must not be empty.
		string[] preferred = provider == "gemini"
			? ["gemini-2.5-flash", "gemini-flash-latest", "gemini-2.0-flash"]
			: ["gpt-4.1", "gpt-4o", "gpt-5-mini", "gpt-4.1-mini", "gpt-4o-mini"];
		foreach (var id in preferred)
			if (models.Any(m => m.Id == id)) return id;
		return models[0].Id;
	}

	private static string FormatMinutes(double min)
	{
		// e.g. 0.5 gives "30 seconds", 45 gives "45 minutes" and 90 gives "1.5 hours".
		if (min < 1) return L.T($"{Math.Round(min * 60)} saniye", $"{Math.Round(min * 60)} seconds");
		if (min < 60) return L.T($"{Math.Round(min)} dakika", $"{Math.Round(min)} minutes");
		return L.T($"{Math.Round(min / 60, 1)} saat", $"{Math.Round(min / 60, 1)} hours");
	}

	private static DateTime? ParseWhen(string s)
	{
		s = s.Trim();
		string[] formats = ["yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "dd.MM.yyyy HH:mm", "yyyy-MM-ddTHH:mm"];
		// Full date-time forms are tried first and read as local time.
		if (DateTime.TryParseExact(s, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var dt))
			return dt;
		// A bare time like "7:30" means today if still ahead, otherwise tomorrow; e.g. at 20:00
		// the input "19:00" gives tomorrow 19:00. Any other input returns null.
		if (TimeSpan.TryParseExact(s, new[] { @"hh\:mm", @"h\:mm" }, System.Globalization.CultureInfo.InvariantCulture, out var time))
		{
			var today = DateTime.Today + time;
			return today > DateTime.Now ? today : today.AddDays(1);
		}
		return null;
	}

	private static string? KnownFolder(string name)
	{
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		// Turkish lowercasing lets "MASAÜSTÜ" match. Downloads is built from the profile path
		// because Environment.SpecialFolder has no entry for it. Unknown names give null.
		return name.Trim().ToLower(Tr) switch
		{
			"belgeler" or "documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
			"downloads" or "indirilenler" => Path.Combine(home, "Downloads"),
			"masaüstü" or "masaustu" or "desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
			"resimler" or "pictures" => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
			"müzik" or "muzik" or "music" => Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
			"videolar" or "videos" => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
			_ => null
		};
	}

	public void ExitApp()
	{
		// The Exiting flag makes repeated calls do nothing.
		if (Exiting) return;
		Exiting = true;
		Log.Write("app", "çıkış");
		// The Rooms flavor disposes a smaller set of services and returns early.
		if (Flavor.Rooms)
		{
			roomsClock?.Dispose();
			CloudSync.Flush();
			try { RoomWindow.Current?.Close(); } catch { }
			tray.Visible = false;
			tray.Dispose();
			media.Dispose();
			Dock.Close();
			ExitThread();
			return;
		}
		// Capture, hooks and AI requests are stopped and pending data is flushed before tray and
		// services are disposed. Dock.Close and ExitThread come last, ending the application's
		// message loop.
		MeetShutdown();
		ArecShutdown();
		replayTimer?.Stop();
		ReplayStop();
		StopCaptions();
		capWin?.Dispose();
		FpsHelper.Shutdown();
		overlayClock.Stop();
		overlayWin?.Dispose();
		CloudSync.Flush();
		claude.Cancel();
		ollama.Cancel();
		Ollama.StopOwn();
		TextShortcuts.Stop();
		InputHooks.Stop();
		ScreenTime.Flush();
		tray.Visible = false;
		tray.Dispose();
		hub.Dispose();
		voice?.Dispose();
		winNotify.Dispose();
		media.Dispose();
		files.Dispose();
		mail.Dispose();
		calendar.Dispose();
		morningClock.Dispose();
		clipClock.Dispose();
		meetingClock.Dispose();
		Dock.Close();
		ExitThread();
	}

	/// <summary>
	/// Builds a case-insensitive, culture-invariant regex from a pattern.
	/// </summary>
	private static Regex Topic(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	private async Task<string> WelvavelDataAsync(string question, string recent = "")
	{
		// 'İ' is replaced explicitly before lowercasing so words containing it match the lowercase
		// patterns; the recent text is searched along with the question.
		string q = (question + "\n" + recent).Replace('İ', 'i').ToLowerInvariant();
		bool small = Premium.Provider == "ollama";
		// Budget in characters: 2500 for ollama, 8000 otherwise. add truncates each block to what
		// remains and subtracts its length; e.g. at 8000, a 6000 block leaves 2000, the next 3000
		// block is cut to 2000 plus " …", the limit goes negative and later blocks are dropped.
		int limit = small ? 2500 : 8000;
		var parts = new List<string>();
		var locked = new List<string>();
		void add(string block)
		{
			if (string.IsNullOrEmpty(block) || limit <= 0) return;
			if (block.Length > limit) block = block[..limit] + " …";
			parts.Add(block);
			limit -= block.Length;
		}
		try
		{
			// Premium-only topics add their data when Premium is active; otherwise the topic is
			// listed as locked so the model can say why the data is missing.
			if (TopicScreen.IsMatch(q))
			{
				if (Premium.Active) add(SettingsStore.Current.ScreenTime ? ScreenTime.ForAi() : "Ekran süresi: kayıt kapalı (Ayarlar → Ekran süresi'nden açılır).");
				else locked.Add("ekran süresi");
			}
			if (TopicHoldings.IsMatch(q))
			{
				if (Premium.Active) add(await FinanceAssets.HoldingsForAiAsync(TimeSpan.FromSeconds(4)));
				else locked.Add("varlık takibi (altın, döviz, hisse, kripto)");
			}
			// With ollama, smaller arguments are passed to keep these blocks short.
			if (TopicTodo.IsMatch(q)) add(Todos.ForAi(small ? 15 : 40));
			if (TopicNotes.IsMatch(q)) add(NoteStore.ForAi(question, small ? 1200 : 4000));
			if (TopicRemind.IsMatch(q)) add(RemindersForAi());
			if (TopicRoutine.IsMatch(q)) add(RoutinesForAi());
			if (TopicGames.IsMatch(q)) add(await Task.Run(() => GameLibrary.ForAi()));
			if (TopicAchv.IsMatch(q)) add(Achievements.ForAi());
			if (TopicCaptures.IsMatch(q)) add(CapturesForAi());
			if (TopicSystem.IsMatch(q)) add(await SystemForAiAsync());
			if (TopicSpeed.IsMatch(q)) add(SpeedTest.ForAi());
			if (TopicSettings.IsMatch(q)) add(SettingsForAi(q));
			if (TopicMoney.IsMatch(q) && !Premium.Active && (Finance.Data.Items.Count > 0 || Finance.Data.Accounts.Count > 0))
				locked.Add("finans kayıtlarının yapay zekâyla yorumlanması (\"bu ay ne kadar harcadım\" gibi kısa soruları Welvavel kendisi cevaplar; ayrıntısı Finans panelinde)");
		}
		catch (Exception e) { Log.Write("veri", "bağlam hazırlanamadı: " + e.Message); }

		// The locked note is added outside the character budget.
		if (locked.Count > 0) parts.Add("[Not: " + string.Join("; ", locked) + " Welvavel Premium'da; kullanıcı Premium değil, bu veriler sana gelmiyor. Sorulursa bunu kısaca söyle, uydurma.]");

		// Returns "" when nothing matched; otherwise a fixed instruction header precedes the data
		// blocks.
		return parts.Count == 0 ? "" : "[Welvavel'in kendi verileri: kullanıcı bunları Welvavel'in panellerinde görüyor. Soruyu bunlara dayanarak cevapla, olmayanı uydurma; kayıtları aynen dökme, sorulanı söyle. Oyun ya da uygulama süresi sorulursa günlük süreler Ekran süresi'nde, oyunların toplam süresi Oyunlar listesinde (başlatıcının kaydettiği). Welvavel'de olmayan bir menü ya da bölüm adı uydurma; yalnızca burada geçen yerleri söyle.]\n"
			+ string.Join("\n", parts);
	}

	private string RemindersForAi()
	{
		// Reminders are sorted by due time, at most 30 are listed, and Unix-second due times are
		// shown in local time.
		var pending = hub.Reminders.OrderBy(r => r.Due).ToList();
		if (pending.Count == 0) return "Hatırlatmalar ve zamanlayıcılar (Welvavel'in kurdukları): bekleyen yok.";
		return "Hatırlatmalar ve zamanlayıcılar (Welvavel'in kurdukları, bekleyenler):\n"
			+ string.Join("\n", pending.Take(30).Select(r => $"- {DateTimeOffset.FromUnixTimeSeconds(r.Due).LocalDateTime:yyyy-MM-dd HH:mm}: {r.Text}"));
	}

	private static string RoutinesForAi()
	{
		// A null or empty snapshot gives the "no routines" line. Otherwise up to 20 routines are
		// listed with trigger phrases, steps joined by "→" and the last run time when one is set.
		if (Routines.Snapshot() is not List<Routine> { Count: > 0 } list) return "Rutinler (dock → Rutinler): hiç rutin yok.";
		var sb = new StringBuilder("Rutinler (dock → Rutinler; söylenen cümleyle ya da panelden çalışır):\n");
		foreach (var r in list.Take(20))
		{
			sb.AppendLine("- " + r.Name
				+ (r.Phrases.Count > 0 ? " (söylenince: " + string.Join(", ", r.Phrases.Select(p => "\"" + p + "\"")) + ")" : "")
				+ ": "
				+ string.Join(" → ", r.Steps.Select(s => s.Type + (s.Text.Length > 0 ? " " + s.Text : "") + (s.Num > 0 ? " " + s.Num : "")))
				+ (r.LastRun > 0 ? $"; en son {DateTimeOffset.FromUnixTimeSeconds(r.LastRun).LocalDateTime:yyyy-MM-dd HH:mm} çalıştı" : ""));
		}
		return sb.ToString().TrimEnd();
	}
}
