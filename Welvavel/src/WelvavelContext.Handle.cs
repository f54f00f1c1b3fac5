using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    /// <summary>
    /// The page's one door: each command of the dock (and of a detached panel) reaches the context
    /// here and its answer goes back as the reply's data. Premium commands are refused without
    /// Premium; an unknown command is an error.
    /// </summary>
    public async Task<object?> Handle(string cmd, JsonElement args)
    {
        var a = args;
        if (PremiumCommands.Contains(cmd) && !Premium.Active)
        {
            Dock.Push("premiumNeed", new { feature = cmd });
            throw PremiumError();
        }
        switch (cmd)
        {
            // ---- page housekeeping
            case "log": Log.Write("sayfa", Json.Str(a, "text")); return null;
            case "trace": Log.Trace("sayfa", Json.Str(a, "text")); return null;
            case "seen": hub.MarkSeen(); UpdateTray(); return null;
            case "warm": if (Premium.Provider == "claude") claude.Warm(Json.Str(a, "session") is { Length: > 0 } ws ? ws : null); return null;
            case "dockTime": AddDockTime((int)Json.Num(a, "seconds")); return null;
            case "levelWanted": SetLevelWanted(ui: Json.Bool(a, "on")); return null;
            case "snapshot": return Snapshot();
            case "monitors": return MonitorList();
            case "external": OpenExternal(Json.Str(a, "url")); return null;
            case "detach":
                // The panel's place on the page (CSS pixels) becomes its window's place on the screen.
                var k = Dock.DeviceDpi / 96.0 * DockForm.Zoom;
                Detach.Detach_(this, Json.Str(a, "panel"), new Rectangle(Dock.Left + (int)(Json.Dbl(a, "x") * k), Dock.Top + (int)(Json.Dbl(a, "y") * k),
                    (int)(Json.Dbl(a, "w") * k), (int)(Json.Dbl(a, "h") * k)));
                return null;
            case "quit": ExitApp(); return null;
            case "applyIdleSync": return ApplyIdleSync();
            case "applyIdleUpdate": return ApplyIdleUpdate();

            // ---- settings, language, do not disturb, hotkeys, updates
            case "settings":
                if (a.ValueKind == JsonValueKind.Object && a.EnumerateObject().Any()) { ApplySettings(a); AfterSettings(a); }
                return SettingsDto();
            case "dnd": SetDnd(Json.Bool(a, "on")); return SettingsDto();
            case "alwaysOpen": SetAlwaysOpen(Json.Bool(a, "on")); return SettingsDto();
            case "hotkeys": return Dock.HotkeyList();
            case "hotkeySet": return HotkeySet(a);
            case "premiumState": return Premium.Snapshot();
            case "premiumRefresh": await Premium.RefreshAsync(force: true); return Premium.Snapshot();
            case "steamBuy": SteamApi.Buy(); return null;

            // ---- AI chat
            case "chatSend": return await ChatSendAsync(a, routines: true);
            case "chatStop": claude.Cancel(); api.Cancel(); cli.Cancel(); ollama.Cancel(); return null;
            case "chatNew": claude.NewChat(); api.NewChat(); cli.NewChat(); ollama.Cancel(); return null;
            case "chatSave": Store.Save(ChatsFile, Json.Obj(a, "chats")); return null;
            case "chatList":
                return File.Exists(Paths.Of(ChatsFile)) ? JsonDocument.Parse(File.ReadAllText(Paths.Of(ChatsFile))).RootElement.Clone() : null;
            case "intent": return await HandleIntentAsync(a);
            case "handoff": return await Handoff(Json.Str(a, "transcript"), Json.Str(a, "question"), Json.Str(a, "session"));
            case "runCommand": return await RunCommand(Json.Str(a, "command"));
            case "aiStatus": return AiStatus();
            case "textAi": return await TextAiAsync(a);
            case "textResult": await TextResultAsync(Json.Str(a, "result"), Json.Str(a, "src")); return null;
            case "roomTranslate": return await RoomTranslateAsync(Json.Str(a, "text"));
            case "ollamaSetup":
                await Ollama.SetupAsync(p => Dock.Push("ollamaSetup", new { text = p }), CancellationToken.None, Json.Str(a, "model") is { Length: > 0 } om ? om : null);
                return AiStatus();
            case "ollamaPull": await Ollama.PullAsync(Json.Str(a, "model"), p => Dock.Push("ollamaPull", new { model = Json.Str(a, "model"), text = p }), CancellationToken.None); return AiStatus();
            case "ollamaDelete": await Ollama.DeleteAsync(Json.Str(a, "model")); return AiStatus();
            case "ollamaRefresh": await Ollama.RefreshModelsAsync(); return AiStatus();
            case "claudeLogin": await ClaudeService.LoginAsync((step, detail) => Dock.Push("claudeLogin", new { step, detail }), CancellationToken.None); return AiStatus();
            case "claudeLogout": await ClaudeService.LogoutAsync(); return AiStatus();
            case "claudeDesktop": return await claude.OpenInDesktopAsync(Json.Str(a, "session"));

            // ---- notifications
            case "notesDismiss": hub.Dismiss(Json.Str(a, "id")); UpdateTray(); return null;
            case "notesDismissAll": hub.DismissAll(); UpdateTray(); return null;
            case "snoozeRest": SnoozeRest(); return null;
            case "morningNow": hub.Deliver(BuildSummary()); return null;

            // ---- todos
            case "todoList": return Todos.Snapshot();
            case "todoAdd": Todos.Add(Json.Str(a, "text"), Opt(a, "due"), Opt(a, "at")); return Todos.Snapshot();
            case "todoEdit": Todos.Edit(Json.Str(a, "id"), Opt(a, "text"), Opt(a, "due"), Opt(a, "at"), Json.Has(a, "due")); return Todos.Snapshot();
            case "todoDone":
                Todos.SetDone(Json.Str(a, "id"), Json.Bool(a, "done"));
                if (Json.Bool(a, "done")) Achievements.Hit("todo");
                return Todos.Snapshot();
            case "todoSnooze": Todos.Snooze(Json.Str(a, "id"), Json.Num(a, "minutes", 60)); return Todos.Snapshot();
            case "todoDelete": Todos.Delete(Json.Str(a, "id")); return Todos.Snapshot();
            case "todoClearDone": Todos.ClearDone(); return Todos.Snapshot();

            // ---- notes
            case "notesList": return NoteStore.List();
            case "noteGet": return NoteStore.Get(Json.Str(a, "id"));
            case "noteNew": Achievements.Hit("memo"); return NoteStore.New();
            case "noteSave": NoteStore.Save(Json.Str(a, "id"), Json.Str(a, "html")); return null;
            case "noteDelete": NoteStore.Delete(Json.Str(a, "id")); return NoteStore.List();
            case "noteAttach": return NoteStore.Attach(Json.Str(a, "id"), Strings(a, "paths"));
            case "noteOpen":
                if (NoteStore.PathOf(Json.Str(a, "id"), Json.Str(a, "file"), out _) is { } np) Apps.Open(np);
                return null;

            // ---- meeting notes
            case "meetState": return MeetState();
            case "meetStart": return MeetStart(Json.Bool(a, "mic"), Json.Str(a, "lang"), Json.Has(a, "autoFolder") ? Json.Bool(a, "autoFolder") : null);
            case "meetStop": return MeetStop();
            case "meetList": return MeetStore.List();
            case "meetGet": return MeetStore.Get(Json.Str(a, "id")) is { } mn ? MeetNoteDto(mn) : null;
            case "meetSearch": return MeetStore.Search(Json.Str(a, "q"));
            case "meetDelete": MeetStore.Delete(Json.Str(a, "id")); return MeetStore.List();
            case "meetRename": MeetStore.Update(Json.Str(a, "id"), n => n.Title = Json.Str(a, "title").Trim()); return MeetStore.List();
            case "meetMove": return MeetMove(Json.Str(a, "id"), Json.Str(a, "folder"));
            case "meetAsk": return await MeetAskAsync(Json.Str(a, "id"), Json.Str(a, "question"), Json.Obj(a, "history"));
            case "meetTodos": return MeetTodos(Strings(a, "items"));
            case "meetFolderAdd": return MeetStore.FolderAdd(Json.Str(a, "name"));
            case "meetFolderRename": MeetStore.FolderRename(Json.Str(a, "id"), Json.Str(a, "name")); return MeetStore.List();
            case "meetFolderDelete": MeetStore.FolderDelete(Json.Str(a, "id")); return MeetStore.List();

            // ---- mail
            case "mailState": return mail.Snapshot();
            case "mailRefresh": await mail.RefreshNow(Opt(a, "account")); return mail.Snapshot();
            case "mailReadAll": await mail.MarkAllSeenAsync(Json.Str(a, "account")); return mail.Snapshot();
            case "mailOpen": return await mail.OpenAsync(Json.Str(a, "account"), Uid(a));
            case "mailPrefetch": await mail.PrefetchAsync(Json.Str(a, "account"), Uid(a)); return null;
            case "mailReply": await mail.ReplyAsync(Json.Str(a, "account"), Uid(a), Json.Str(a, "body")); return null;
            case "mailSend": await mail.SendAsync(Json.Str(a, "account"), Json.Str(a, "to"), Json.Str(a, "cc"), Json.Str(a, "subject"), Json.Str(a, "body")); return null;
            case "mailDelete": await mail.DeleteAsync(Json.Str(a, "account"), Uid(a)); return mail.Snapshot();
            case "mailMark": await mail.MarkAsync(Json.Str(a, "account"), Uid(a), Json.Bool(a, "seen")); return mail.Snapshot();
            case "mailStar": await mail.StarAsync(Json.Str(a, "account"), Uid(a), Json.Bool(a, "on")); return mail.Snapshot();
            case "mailAi": return await MailAiAsync(a);
            case "mailLogin": await mail.AddOAuthAsync(Json.Str(a, "kind"), Json.Str(a, "hint")); return mail.Snapshot();
            case "mailAddImap": await mail.AddImapAsync(Json.Str(a, "address"), Json.Str(a, "password"), Json.Str(a, "name"), null); return mail.Snapshot();
            case "mailDetect": return await MailHub.DetectAsync(Json.Str(a, "address"));
            case "mailWatch":
                mailWatch?.Cancel();
                mailWatch = Json.Bool(a, "on") ? new CancellationTokenSource(TimeSpan.FromMinutes(10)) : null;
                if (mailWatch != null) _ = WatchAppPassword(Json.Str(a, "address"), mailWatch.Token);
                return null;
            case "mailRemove": mail.Remove(Json.Str(a, "account")); return mail.Snapshot();

            // ---- calendar
            case "calendarState": return calendar.Snapshot();
            case "calendarAdd": await calendar.AddAsync(Json.Str(a, "url"), Json.Str(a, "name")); return calendar.Snapshot();
            case "calendarRefresh": await calendar.RefreshAsync(); return calendar.Snapshot();
            case "calendarRemove": calendar.Remove(Json.Str(a, "id")); return calendar.Snapshot();
            case "calendarEvents":
                var from = DateTime.TryParse(Json.Str(a, "from"), out var f0) ? f0 : DateTime.Today;
                return calendar.Events(from, DateTime.TryParse(Json.Str(a, "to"), out var t0) ? t0 : from.AddDays(7));
            case "calendarWatch":
                calWatch?.Cancel();
                calWatch = Json.Bool(a, "on") ? new CancellationTokenSource(TimeSpan.FromMinutes(10)) : null;
                if (calWatch != null) _ = WatchCalendarUrl(calWatch.Token);
                return null;

            // ---- finance
            case "finGet": return Finance.Snapshot();
            case "finAdd": return Finance.Add(Json.Str(a, "type"), Dec(a, "amount"), Json.Str(a, "cat"), Json.Str(a, "note"), Json.Str(a, "date"), Opt(a, "account"));
            case "finEdit": return Finance.Edit(Json.Str(a, "id"), Json.Str(a, "type"), Dec(a, "amount"), Json.Str(a, "cat"), Json.Str(a, "note"), Json.Str(a, "date"), Opt(a, "account"));
            case "finDelete": return Finance.Delete(Json.Str(a, "id"));
            case "finBudget": return Finance.SetBudget(Json.Str(a, "cat"), Dec(a, "amount"));
            case "finRecurringAdd": return Finance.AddRecurring(Json.Str(a, "type"), Dec(a, "amount"), Json.Str(a, "cat"), Json.Str(a, "note"), (int)Json.Num(a, "day"), Opt(a, "account"));
            case "finRecurringDelete": return Finance.DeleteRecurring(Json.Str(a, "id"));
            case "finGoalAdd": return Finance.AddGoal(Json.Str(a, "name"), Dec(a, "target"), Json.Str(a, "due"));
            case "finGoalDeposit": return Finance.GoalDeposit(Json.Str(a, "id"), Dec(a, "amount"));
            case "finGoalDelete": return Finance.DeleteGoal(Json.Str(a, "id"));
            case "finAccountAdd": return Finance.AddAccount(Json.Str(a, "name"), Json.Str(a, "kind"), Dec(a, "opening"), (int)Json.Num(a, "dueDay"));
            case "finAccountDelete": return Finance.DeleteAccount(Json.Str(a, "id"));
            case "finTransfer": return Finance.Transfer(Json.Str(a, "from"), Json.Str(a, "to"), Dec(a, "amount"), Json.Str(a, "date"), Json.Str(a, "note"));
            case "finSettings": return Finance.Settings(Json.Str(a, "currency"), Json.Has(a, "tips") ? Json.Bool(a, "tips") : null, Json.Has(a, "remind") ? Json.Bool(a, "remind") : null);
            case "finHoldingAdd": return await FinanceAssets.AddAsync(Json.Str(a, "kind"), Json.Str(a, "code"), Dec(a, "amount"));
            case "finHoldingDelete": return Finance.DeleteHolding(Json.Str(a, "id"));
            case "finValues": return await FinanceAssets.ValuesAsync();
            case "finAlertAdd": return await FinanceAssets.AlertAddAsync(Json.Str(a, "kind"), Json.Str(a, "code"), Json.Str(a, "dir"), Dec(a, "target"), Json.Str(a, "cur"));
            case "finAlertDelete": return FinanceAssets.AlertDelete(Json.Str(a, "id"));
            case "finAlertRearm": return await FinanceAssets.AlertRearmAsync(Json.Str(a, "id"));
            case "finAlertPrices": return await FinanceAssets.AlertPricesAsync();
            case "finConnect": return await Finance.ConnectBinanceAsync(Json.Str(a, "key"), Json.Str(a, "secret"));
            case "finDisconnect": return Finance.RemoveExchange();
            case "finPortfolio": return await Finance.PortfolioAsync();
            case "finImport": return FinanceImportPick();
            case "finImportRows":
                return Finance.ImportRows(AiCatalog.EnumerateArrayOrEmpty(Json.Obj(a, "rows")).Select(r =>
                    (Json.Str(r, "date"), Dec(r, "amount"), Json.Str(r, "type"), Json.Str(r, "note"), Json.Str(r, "cat"))).ToList(), Opt(a, "account"));
            case "finReceipt": return await ReceiptAsync(Json.Str(a, "source", "screen"));

            // ---- clipboard history and text shortcuts
            case "clipsList": return ClipHistory.List();
            case "clipCopy": return ClipHistory.Copy(Json.Str(a, "id"));
            case "clipPaste": return await ClipPasteAsync(Json.Str(a, "id"));
            case "clipPin": ClipHistory.Pin(Json.Str(a, "id"), Json.Bool(a, "on")); return ClipHistory.List();
            case "clipDelete": ClipHistory.Delete(Json.Str(a, "id")); return ClipHistory.List();
            case "clipClear": ClipHistory.Clear(Json.Bool(a, "all")); return ClipHistory.List();
            case "crossClipFetch": return await CrossClip.FetchAsync(true);
            case "insertText": return await InsertTextAsync(Json.Str(a, "text"));
            case "shortcuts": return TextShortcuts.Snapshot();
            case "shortcutSave": TextShortcuts.Save(Json.Str(a, "id"), Json.Str(a, "trigger"), Json.Str(a, "text")); return TextShortcuts.Snapshot();
            case "shortcutDelete": TextShortcuts.Delete(Json.Str(a, "id")); return TextShortcuts.Snapshot();

            // ---- screen tools
            case "screenshot": return await ScreenshotAsync(Json.Bool(a, "region"));
            case "ocr": return await OcrAsync();
            case "scanRegion": return await ScanRegionAsync();
            case "pickColor": return await PickColorAsync();
            case "readQr": return await ReadQrAsync();
            case "qrMake": return QrMake(Json.Str(a, "text"));
            case "qrCopy": QrCopy(Json.Str(a, "text")); return null;
            case "qrSave": return QrSave(Json.Str(a, "text"));
            case "findFont": return await FindFontAsync();
            case "filterState": return FilterState();
            case "filter.set": return FilterSet(a);

            // ---- screen recording, instant replay, audio recorder, overlay, benchmark
            case "recOptions": return RecOptions();
            case "recSet": return RecSet(a);
            case "recStart": return await RecordStartAsync();
            case "recStop": return await RecordStopAsync();
            case "recState": return RecState();
            case "captureList": return CaptureList();
            case "captureThumb": return Apps.ThumbOf(Json.Str(a, "path"), Json.Num(a, "size", 320));
            case "preview": return Apps.PreviewOf(Json.Str(a, "path"), Json.Num(a, "size", 640));
            case "replayState": return ReplayState();
            case "replaySave": return await ReplaySaveAsync();
            case "arecOptions": return ArecOptions();
            case "arecSet": return ArecSet(a);
            case "arecStart": return await ArecStartAsync();
            case "arecPause": return ArecPause(Json.Bool(a, "on"));
            case "arecStop": return await ArecFinishAsync("");
            case "arecState": return ArecState();
            case "overlayState": return OverlayState();
            case "overlayPreview": OverlayPreview(); return OverlayState();
            case "overlayReset": ResetOverlayStats(); return null;
            case "benchState": return BenchState();
            case "benchList": return BenchStore.All();
            case "benchDelete": return BenchStore.Delete(Json.Str(a, "id"));
            case "benchLabel": return BenchStore.SetLabel(Json.Str(a, "id"), Opt(a, "label"));
            case "statsGet":
                var (total, top, tours, tourMin, days) = ScreenTime.Totals(Json.Num(a, "days", 7));
                return new { total, top = top.Select(x => new { x.label, x.sec }), tours, tourMin, days };
            case "focusDone": ScreenTime.Tour((int)Json.Num(a, "minutes")); Achievements.Hit("focus"); return null;
            case "speedTestDone": SpeedTest.Save(Json.Dbl(a, "down"), Json.Dbl(a, "up"), Json.Dbl(a, "ping")); return null;

            // ---- file converter
            case "convertPick": return await ConvPickAsync();
            case "convertInspect": return await ConvInspect(Json.Str(a, "path"));
            case "convert": return await ConvertAsync(Json.Str(a, "src"), Json.Str(a, "mode"), Json.Str(a, "to"), Json.Str(a, "dst"), Json.Obj(a, "opts"));
            case "convertVectorPreview": return await ConvVectorPreviewAsync(Json.Str(a, "src"), Json.Obj(a, "opts"));
            case "convertCancel": ConvCancel(); return null;
            case "convertCanvasDone": ConvCanvasDone(Json.Str(a, "id"), Json.Str(a, "data"), Json.Str(a, "error")); return null;
            case "filesBatch": await FilesBatchAsync(Strings(a, "files"), Json.Str(a, "mode"), Json.Str(a, "to"), Json.Obj(a, "opts")); return null;

            // ---- live captions
            case "captionState": return CaptionState();
            case "captions": return CaptionsToggle(Json.Bool(a, "on"));
            case "captionsSet": return CaptionsSet(a);

            // ---- games, quit-apps game mode, Windows notifications
            case "games": return GameLibrary.List(Json.Bool(a, "fresh"));
            case "gameLaunch": return GameLibrary.Launch(Json.Str(a, "key"), Json.Bool(a, "install"));
            case "gameFavorite": return GameLibrary.SetFavorite(Json.Str(a, "key"), Json.Bool(a, "on"));
            case "gameReveal": GameLibrary.Reveal(Json.Str(a, "key")); return null;
            case "gameStore": GameLibrary.StorePage(Json.Str(a, "key")); return null;
            case "quitApps": return await QuitAppsState();
            case "quitAppAdd": return await QuitAppAdd(new QuitApp { Exe = Json.Str(a, "exe"), Name = Json.Str(a, "name"), Path = Json.Str(a, "path") });
            case "quitAppRemove":
                SettingsStore.Update(s => s.QuitApps.RemoveAll(x => x.Exe.Equals(Json.Str(a, "exe"), StringComparison.OrdinalIgnoreCase)));
                QuitApps.Refresh();
                return await QuitAppsState();
            case "winNotifyState": return await WinNotifyState();
            case "winNotifyMute":
                SettingsStore.Update(s => { s.WinNotifyMuted.RemoveAll(x => x.Equals(Json.Str(a, "id"), StringComparison.OrdinalIgnoreCase)); if (Json.Bool(a, "on")) s.WinNotifyMuted.Add(Json.Str(a, "id")); });
                return await WinNotifyState();

            // ---- voice
            case "voiceState": return VoiceState();
            case "voiceWake": return await VoiceWakeAsync(Json.Bool(a, "on"));
            case "voiceListen": await VoiceListenAsync(); return null;
            case "voiceCancel": VoiceCancel(); return null;
            case "voiceCalibPrepare": await VoiceCalibPrepareAsync(); return null;
            case "voiceCalibrate": return await VoiceCalibrateAsync();
            case "voiceCalibEnd": VoiceCalibEnd(); return null;
            case "voiceMics": return VoiceMics();
            case "voiceMic": SetVoiceMic(Json.Str(a, "id")); return VoiceMics();
            case "voiceModel": SetVoiceModel(Json.Str(a, "model")); return VoiceState();
            case "voiceLive": return await VoiceLiveAsync(Json.Bool(a, "on"));
            case "voiceSetup": await VoiceSetupAsync(); return VoiceState();

            // ---- music and mixer
            case "media": media.Control(Json.Str(a, "action")); return null;
            case "lyrics": return lyricsNow;
            case "musicSearch": return await MusicSearchAsync(Json.Str(a, "q"));
            case "musicPlay": return await MusicPlayAsync(Json.Str(a, "url"), Json.Str(a, "title"), Json.Str(a, "artist"));
            case "spotifyNow": return await SpotifyLocalNowAsync();
            case "mixer": return MixState(Json.Bool(a, "icons"));
            case "mixSet":
                AudioMixer.Set(Json.Str(a, "key"), Json.Has(a, "volume") ? (float)Json.Dbl(a, "volume") : null, Json.Has(a, "muted") ? Json.Bool(a, "muted") : null);
                return MixState(false);

            // ---- rooms, weather
            case "rooms": ShowRoomsWindow(); return null;
            case "weather": return WxDto();
            case "weatherRefresh": await RefreshWeatherAsync(); return WxDto();

            // ---- downloads tidy, file index, dock apps and folders
            case "tidyScan": return DownloadsTidy.Scan();
            case "tidyTrash": return DownloadsTidy.Trash(Strings(a, "paths"));
            case "tidyOrganize": return DownloadsTidy.Organize(Strings(a, "kinds"));
            case "tidyUndo": return DownloadsTidy.Undo();
            case "indexStatus": return new { state = files.State, count = files.Count };
            case "indexRescan": files.ScanNow(); return null;
            case "find":
                var (hits, matched) = files.Search(Json.Str(a, "q"), Json.Num(a, "max", 60));
                return new { hits = hits.Select(h => new { h.Name, h.Path, h.Dir }), matched };
            case "openPath": Apps.Open(Json.Str(a, "path")); return null;
            case "reveal": Apps.Reveal(Json.Str(a, "path")); return null;
            case "appOpen": Apps.Open(Json.Str(a, "path"), Json.Str(a, "args")); return null;
            case "appRemove": Apps.Remove(Json.Str(a, "id")); return AppsNow();
            case "appReorder": Apps.Reorder(Strings(a, "ids")); return AppsNow();
            case "appRename": Apps.Rename(Json.Str(a, "id"), Json.Str(a, "name")); return AppsNow();
            case "appFolder": Apps.MakeFolder(Opt(a, "target"), Opt(a, "moving"), Json.Str(a, "name")); return AppsNow();
            case "appMoveToFolder": Apps.MoveToFolder(Json.Str(a, "id"), Json.Str(a, "folder")); return AppsNow();
            case "appMoveOut": Apps.MoveOut(Json.Str(a, "id"), Json.Has(a, "at") ? (int)Json.Num(a, "at") : null); return AppsNow();
            case "appDissolve": Apps.Dissolve(Json.Str(a, "folder")); return AppsNow();
            case "folderColor": Apps.SetFolderColor(Json.Str(a, "folder"), Opt(a, "color")); return AppsNow();
            case "folderIcon": Apps.SetFolderIcon(Json.Str(a, "folder"), Opt(a, "icon")); return AppsNow();

            // ---- git
            case "gitState": return await GitState();
            case "gitAdd":
                var repo = Json.Str(a, "path");
                if (!Directory.Exists(Path.Combine(repo, ".git"))) throw new Exception(L.T("Bu klasör bir Git deposu değil.", "This folder isn't a Git repository."));
                SettingsStore.Update(s => { if (!s.GitRepos.Contains(repo)) s.GitRepos.Add(repo); s.GitCurrent = repo; });
                return await GitState();
            case "gitSelect": SettingsStore.Update(s => s.GitCurrent = Json.Str(a, "path")); return await GitState();
            case "gitDiff": return new { diff = await GitAsync("diff", "HEAD", "--", Json.Str(a, "file")) };
            case "gitCommit":
                if (string.IsNullOrWhiteSpace(Json.Str(a, "message"))) throw new Exception(L.T("Commit mesajı boş.", "The commit message is empty."));
                await GitAsync("add", "-A");
                await GitAsync("commit", "-m", Json.Str(a, "message"));
                return await GitState();
            case "gitPush": await GitAsync("push"); return await GitState();
            case "gitPull": await GitAsync("pull", "--ff-only"); return await GitState();
            case "gitFetch": await GitAsync("fetch"); return await GitState();
            case "gitSwitch": await GitAsync("switch", Json.Str(a, "branch")); return await GitState();
            case "gitBranchNew": await GitAsync("switch", "-c", Json.Str(a, "branch")); return await GitState();
            case "gitDiscard": await GitAsync("checkout", "HEAD", "--", Json.Str(a, "file")); return await GitState();

            // ---- routines, achievements
            case "routines": return Routines.Snapshot();
            case "routineSave": return Routines.Save(a);
            case "routineDelete": return Routines.Delete(Json.Str(a, "id"));
            case "achv": return Achievements.Snapshot();
            case "achvHit":
                // Only the page's own achievements may be counted from the page.
                if (Achievements.UiKeys.Contains(Json.Str(a, "key"))) Achievements.Hit(Json.Str(a, "key"), Opt(a, "value"));
                return null;

            // ---- account, cloud, referral, bug report
            case "account": return Account.State();
            case "cloudState": return CloudSync.State();
            case "cloudNow": await CloudSync.NowAsync(); return CloudSync.State();
            case "cloudDeleteAll": await CloudSync.DeleteAllAsync(); return CloudSync.State();
            case "referral": return await Referral.InfoAsync();
            case "referralRedeem": return await Referral.RedeemAsync(Json.Str(a, "code"));
            case "referralSource": await Referral.SourceAsync(Json.Str(a, "source")); return null;
            case "bugReport": return await BugReport.SendAsync(Json.Str(a, "text"), Json.Str(a, "contact"), !Json.Has(a, "log") || Json.Bool(a, "log"), Json.Str(a, "kind", "bug"));
        }
        throw new InvalidOperationException(L.T("Bilinmeyen komut: ", "Unknown command: ") + cmd);
    }

    private const string ChatsFile = "sohbetler.json";

    /// <summary>A string argument, or null when the page left it out or empty.</summary>
    private static string? Opt(JsonElement a, string name) => Json.Str(a, name) is { Length: > 0 } v ? v : null;

    private static List<string> Strings(JsonElement a, string name)
        => AiCatalog.EnumerateArrayOrEmpty(Json.Obj(a, name)).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();

    /// <summary>A money amount: a number, or a string the page passed as typed.</summary>
    private static decimal Dec(JsonElement a, string name) => Json.Obj(a, name) is var v && v.ValueKind == JsonValueKind.Number
        ? v.GetDecimal() : ParseMoney(Json.Str(a, name), null) ?? 0m;

    private static uint Uid(JsonElement a) => (uint)Json.Num(a, "uid");

    private static object AppsNow() => new { apps = SettingsStore.Current.Apps };

    /// <summary>Bir eylemin kısayolunu ayarlar: birleşim (boş: varsayılanlar) ve açık/kapalı. Yeni birleşim hemen kaydedilir.</summary>
    private object HotkeySet(JsonElement a)
    {
        var key = Json.Str(a, "key");
        var def = Hotkeys.All.FirstOrDefault(d => d.Key == key) ?? throw new Exception(L.T("Bilinmeyen kısayol.", "Unknown shortcut."));
        string? combo = null;
        // Custom'ın kuralı: eylemin alamayacağı birleşim (move yalnızca fare; draw sol tık değil) de reddedilir
        if (Opt(a, "combo") is { } c && ((combo = Hotkeys.Norm(c)) == null
                || Hotkeys.Custom(new WelvavelSettings { HotkeyCombos = { [def.Key] = combo } }, def.Key) == null)) throw new Exception(L.T("Bu tuş birleşimi kullanılamaz.", "That key combination can't be used."));
        SettingsStore.Update(s =>
        {
            if (Json.Has(a, "combo")) { if (combo == null) s.HotkeyCombos.Remove(def.Key); else s.HotkeyCombos[def.Key] = combo; }
            if (Json.Has(a, "on")) Hotkeys.SetOn(s, def.Key, Json.Bool(a, "on"));
        });
        Dock.RegisterHotkeys();
        InputHooks.Refresh();
        return Dock.HotkeyList();
    }

    /// <summary>
    /// Chat send: the local commands answer first (capture, play, the phrase handlers, then the
    /// local assistant), as WelvavelContext.Intents.cs orders them; anything else goes to the chosen
    /// provider's streaming service, whose events reach the page as "claude" pushes.
    /// </summary>
    private async Task<object?> ChatSendAsync(JsonElement a, bool routines)
    {
        var text = Json.Str(a, "text").Trim();
        if (text.Length == 0) throw new Exception(L.T("Soru boş.", "The question is empty."));
        Achievements.Chat();
        // Sözü bir rutine uyuyorsa rutin çalışır (bekleme adımları arka planda sürer)
        if (routines && Routines.Find(text) is { } routine)
        {
            _ = RunRoutineAsync(routine);
            return new { local = true, routine = routine.Name };
        }
        var r = TryCapture(text) ?? TryQrMake(text) ?? TryBench(text) ?? TryReplay(text) ?? TryFilter(text)
            ?? await TryHoldingsAsync(text) ?? await TryConvertAsync(text) ?? await WeatherAskAsync(text)
            ?? await TryPlayAsync(text, "") ?? TryLocal(text);
        if (r != null && r.Play != null) r = await OpenUnknownAsync(r.Play);
        if (r != null)
        {
            if (r.Premium != null && !Premium.Active)
            {
                Dock.Push("premiumNeed", new { feature = r.Premium });
                return new { local = true, feature = r.Premium };
            }
            PushLocal(r.Text, r.Actions, r.Panel, r.Query);
            // Sohbetten dil değişimi: sayfa chatLang ile geçer (ApplyChatSetting'teki gibi)
            if (r.Lang != null) Dock.Push("chatLang", new { code = r.Lang });
            return new { local = true };
        }

        var provider = Premium.Provider;
        var history = AiCatalog.EnumerateArrayOrEmpty(Json.Obj(a, "history"))
            .Select(h => (Q: Json.Str(h, "q"), A: Json.Str(h, "a"))).Where(h => h.Q.Length > 0).ToList();
        var images = Strings(a, "images");
        var session = Opt(a, "session");
        var context = await ContextForAsync(text, string.Join("\n", history.TakeLast(2).Select(h => h.Q)));
        // The services call back from their own threads; the page hears it in order on the UI thread.
        void Emit(string type, object? data) => Ui.Post(() => OnClaude(type, data!));
        async Task AskAsync()
        {
            try
            {
                var s = SettingsStore.Current;
                if (provider == "claude") await claude.AskAsync(text, context, session, AgentTools.Recap(history), Emit, images);
                else if (provider == "ollama")
                {
                    WireSearch();
                    await ollama.AskAsync(ModelOf("ollama"), text, context,
                        history.SelectMany(h => new[] { ("user", h.Q), ("assistant", h.A) }).ToList(), Emit, images);
                }
                else if (AgentTools.UsesLogin(provider)) await cli.AskAsync(provider, ModelOf(provider), text, context, history, Emit, images);
                else await api.AskAsync(provider, s.ModelFor(provider) ?? "", s.KeyFor(provider), text, context, history, Emit, images);
            }
            catch (Exception e) { Log.Write("sohbet", provider + ": " + e.Message); Emit("error", new { message = e.Message }); }
        }
        _ = AskAsync();
        return new { provider };
    }

    /// <summary>A local answer reaches the page as the chat's finished answer.</summary>
    private void PushLocal(string text, object actions, string? panel, string? query)
        => Dock.Push("claude", new { type = "done", text, extras = actions, commands = new List<string>(), choices = new List<string>(),
            handoff = (string?)null, local = true, panel, query });

    /// <summary>
    /// Bir rutinin adımları sırayla: open, music, volume, dnd, focus, timer ve command sayfanın
    /// intent mesajı gibi HandleIntentAsync'ten geçer; wait Num saniye bekler; say metnini yerel
    /// cevap olarak söyler; ask metnini sohbete sorar. Her adımın cevabı sayfaya yerel cevap gibi gider.
    /// </summary>
    private async Task RunRoutineAsync(Routine routine)
    {
        Log.Write("rutin", "çalışıyor: " + routine.Name);
        try
        {
            foreach (var step in routine.Steps)
            {
                switch (step.Type)
                {
                    case "wait": await Task.Delay(step.Num * 1000); break;
                    case "say": PushLocal(step.Text, new List<string>(), null, null); break;
                    case "ask": await ChatSendAsync(JsonSerializer.SerializeToElement(new { text = step.Text }), routines: false); break;
                    default:
                        var o = JsonSerializer.SerializeToElement(await HandleIntentAsync(JsonSerializer.SerializeToElement(
                            new { type = step.Type, text = step.Text, arg = step.Arg, num = step.Num })), Json.Options);
                        if (Opt(o, "feature") is { } feature) Dock.Push("premiumNeed", new { feature });
                        else if (Json.Str(o, "text").Length > 0 || Json.Arr(o, "actions").Length > 0)
                            PushLocal(Json.Str(o, "text"), Json.Obj(o, "actions"), Opt(o, "panel"), Opt(o, "query"));
                        break;
                }
            }
        }
        catch (Exception e) { Log.Write("rutin", routine.Name + ": " + e.Message); }
        Routines.Ran(routine.Id);
        Achievements.Hit("routine");
    }

    /// <summary>Runs git in the chosen repository; its output, or its error as the exception.</summary>
    private static async Task<string> GitAsync(params string[] args)
    {
        var repo = GitRepo();
        var psi = new ProcessStartInfo(GitPanel.Exe ?? throw new Exception(L.T("Git bulunamadı.", "Git wasn't found.")),
            string.Join(" ", args.Select(x => "\"" + x.Replace("\"", "\\\"") + "\"")))
        {
            WorkingDirectory = repo, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = await p.StandardError.ReadToEndAsync();
        await Task.Run(() => p.WaitForExit());
        Log.Write("git", args[0] + (p.ExitCode == 0 ? "" : " başarısız: " + error.Trim()));
        if (p.ExitCode != 0) throw new Exception(error.Trim() is { Length: > 0 } e ? e : "git " + args[0] + ": " + p.ExitCode);
        return await output;
    }
}
