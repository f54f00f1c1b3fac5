/*
 * Holds user preferences as one mutable object of settable properties with defaults, plus the
 * small types kept in its lists: folders, pinned apps, model entries and apps that game mode
 * closes. Copy gives a shallow clone of it. ModelFor resolves which AI model a provider should
 * use, falling back when the stored choice is blank or, for ollama, no longer listed.
 * RememberModelNow pins that resolved value into AiModels, and KeyFor returns a provider's API key
 * after passing it through Secret.Unprotect.
 */
namespace Welvavel;

sealed class WelvavelSettings
{
    /// <summary>
    /// MemberwiseClone copies fields one level deep. Strings and values become independent, but
    /// lists and dictionaries such as SysItems or AiModels are the same objects in both instances,
    /// so changing one changes the other.
    /// </summary>
    public WelvavelSettings Copy() => (WelvavelSettings)MemberwiseClone();

    public string? MonitorId { get; set; }
    public string? MonitorName { get; set; }
    public bool Dnd { get; set; }

    public string? AccountId { get; set; }
    public string? AccountEmail { get; set; }
    public string? AccountName { get; set; }
    public string? AccountProvider { get; set; }
    public string? AccountRefresh { get; set; }
    public bool AccountVerified { get; set; }
    public bool AccountPremium { get; set; }
    public string? AccountPremiumSource { get; set; }
    public long AccountPremiumCheckedAt { get; set; }
    public long? AccountPremiumUntil { get; set; }
    public bool AccountPremiumCancel { get; set; }
    public bool AccountPremiumTrial { get; set; }
    public long AccountPremiumSince { get; set; }
    public bool AccountSupporter { get; set; }
    public long PremiumFirstSeen { get; set; }
    public bool SourceSent { get; set; }

    /// <summary>
    /// The property initializers below still run with this constructor, so a new instance carries
    /// every default listed.
    /// </summary>
    public WelvavelSettings() { }

    public bool SoundOn { get; set; } = true;
    public int Volume { get; set; } = 70;
    /// <summary>
    /// This is the key under which RememberModelNow stores the resolved model in AiModels.
    /// </summary>
    public string AiProvider { get; set; } = "ollama";
    /// <summary>
    /// Maps a provider name to its chosen model id; a missing or blank entry makes ModelFor fall
    /// back.
    /// </summary>
    public Dictionary<string, string> AiModels { get; set; } = new();
    public Dictionary<string, string> ModelSeen { get; set; } = new();

    /// <summary>
    /// KeyFor passes these two through Secret.Unprotect before returning them.
    /// </summary>
    public string? GeminiKey { get; set; }
    public string? OpenAiKey { get; set; }

    /// <summary>
    /// Maps a provider name to its listed models; for providers other than claude and ollama,
    /// ModelFor falls back to the first entry's Id.
    /// </summary>
    public Dictionary<string, List<ModelInfo>> ModelCache { get; set; } = new();

    /// <summary>
    /// ModelFor uses this as the claude fallback; a blank value there still resolves to sonnet.
    /// </summary>
    public string ClaudeModel { get; set; } = "sonnet";
    /// <summary>
    /// Nullable, so an unset state is kept apart from true and false; the same holds for
    /// AutostartWanted.
    /// </summary>
    public bool? ClaudeOk { get; set; }
    public string? ClaudePath { get; set; }
    public bool AllowActions { get; set; } = true;
    public bool AllowCommands { get; set; } = true;
    public string ClaudeStyle { get; set; } = "chat";
    public string? Nickname { get; set; }
    /// <summary>
    /// 1440 minutes is 24 hours.
    /// </summary>
    public int ChatMemoryMinutes { get; set; } = 1440;

    public string Personality { get; set; } = "standart";
    public int MissYouHours { get; set; } = 4;
    public string? WeatherCity { get; set; }
    public bool WeatherFx { get; set; }
    public string? WeatherPlace { get; set; }
    public bool MissYou { get; set; }

    public bool SpecialSounds { get; set; } = true;

    public bool DanceWithMusic { get; set; } = true;
    public string SoundPack { get; set; } = "classic";
    public bool TimerAlarm { get; set; } = true;
    public int NotifySeconds { get; set; } = 8;

    public bool TextShortcuts { get; set; } = true;
    public bool ClipHistory { get; set; } = true;
    public bool AltMenu { get; set; } = true;
    public string AltMode { get; set; } = "normal";

    public bool Spotlight { get; set; } = true;
    public bool QuickLook { get; set; } = true;
    public bool TidySuggest { get; set; } = true;
    public bool ScreenTime { get; set; } = true;
    public bool WeeklySummary { get; set; } = true;

    public List<string> SysItems { get; set; } = new() { "cpu", "ram" };
    public bool TempAlert { get; set; } = true;
    public int TempAlertCpu { get; set; } = 95;
    public int TempAlertGpu { get; set; } = 87;
    public string? SensorsTold { get; set; }

    public int ReplaySeconds { get; set; } = 30;
    public bool HotkeyReplayOn { get; set; } = true;

    public List<QuitApp> QuitApps { get; set; } = new();

    public string UiLook { get; set; } = "default";
    public string DockSide { get; set; } = "top";
    public int UiZoom { get; set; } = 100;

    public int HideDistance { get; set; } = 150;
    public bool Hotkey { get; set; } = true;
    public bool HotkeyTextOn { get; set; } = true;
    public bool HotkeyClipsOn { get; set; } = true;
    public bool HotkeyPaletteOn { get; set; } = true;
    public bool HotkeyBenchOn { get; set; } = true;
    public int BenchSeconds { get; set; } = 60;
    public bool HotkeyFilterOn { get; set; } = true;
    public bool HotkeyShotOn { get; set; } = true;
    public bool HotkeyShotFullOn { get; set; } = true;
    public bool HotkeyOverlayOn { get; set; } = true;
    public bool HotkeyOverlayResetOn { get; set; } = true;
    public bool HotkeyZoomOn { get; set; } = true;
    public bool HotkeyDrawOn { get; set; } = true;
    public Dictionary<string, string> HotkeyCombos { get; set; } = new();

    public bool GameOverlay { get; set; }
    public bool OverlayOnlyGames { get; set; } = true;
    public List<string> OverlayItems { get; set; } = new() { "fps", "fpsStats", "frametime", "cpuTemp", "gpuTemp" };
    public string OverlayPos { get; set; } = "tl";
    public string OverlayLayout { get; set; } = "list";
    public int OverlaySize { get; set; } = 14;
    public int OverlayBg { get; set; } = 55;

    public string ScreenFilterKind { get; set; } = "crt";
    public List<string> ScreenFilterOff { get; set; } = new();
    public Dictionary<string, Dictionary<string, double>> ScreenFilterOpts { get; set; } = new();
    public List<string> HiddenItems { get; set; } = new();
    public List<string> AnnounceSeen { get; set; } = new();
    public List<string> DockOrder { get; set; } = new();
    public List<FeatFolder> FeatFolders { get; set; } = new();
    public List<PinnedApp> Apps { get; set; } = new();
    public Dictionary<string, int[]> Detached { get; set; } = new();

    public bool RoomsOnly { get; set; }
    public bool RoomPinned { get; set; }
    public int RoomW { get; set; }
    public int RoomH { get; set; }
    public string RoomSize { get; set; } = "m";
    public bool RoomOverlay { get; set; } = true;
    public bool RoomOverlayGames { get; set; } = true;
    public string RoomOverlayPos { get; set; } = "lt";
    public int RoomOverlayDim { get; set; } = 25;
    public int RoomOpacity { get; set; } = 100;
    public bool RoomNotify { get; set; } = true;

    public List<CalendarFeed> Calendars { get; set; } = new();
    public int CalendarRemindMinutes { get; set; } = 10;
    public bool MorningSummary { get; set; } = true;

    public List<MailAccount> MailAccounts { get; set; } = new();
    public List<string> StarredSenders { get; set; } = new();
    public bool MailNotify { get; set; } = true;
    public string? MailGoogleClientSecret { get; set; }
    public string? MailGoogleClientId { get; set; } = "";
    public string? MailMicrosoftClientId { get; set; } = "";

    public bool UpdateNotify { get; set; } = true;
    public bool WinNotify { get; set; } = true;
    public List<string> WinNotifyMuted { get; set; } = new();
    public Dictionary<string, string> WinNotifySeen { get; set; } = new();

    public bool AutoUpdate { get; set; } = true;
    public bool? AutostartWanted { get; set; }
    public string LastVersion { get; set; } = "";
    public string NotesFrom { get; set; } = "";

    public int GpuShare { get; set; } = 50;

    public string GameSummon { get; set; } = "hotkey";

    public List<string> FinTabOrder { get; set; } = new();
    public List<string> FinTabHidden { get; set; } = new();

    public bool GameMode { get; set; } = true;

    public string Language { get; set; } = "system";
    public string? LastSummaryDate { get; set; }
    public string? TodoDigestDate { get; set; }
    public string AppColor { get; set; } = "default";
    public List<string> RecentColors { get; set; } = new();
    public Dictionary<string, long> GameRecent { get; set; } = new();
    public List<string> GameFavs { get; set; } = new();

    public bool RestReminder { get; set; } = true;
    /// <summary>
    /// 90 minutes is an hour and a half.
    /// </summary>
    public int RestMinutes { get; set; } = 90;

    public bool AutoGameMode { get; set; } = true;

    public int DrawFps { get; set; }

    public bool ReplayOn { get; set; }
    public bool ReplayVoice { get; set; }
    public bool ReplayAlways { get; set; }

    public string? ShotsFolder { get; set; }
    public string? ClipsFolder { get; set; }
    public string RecFormat { get; set; } = "mp4";
    public string RecCodec { get; set; } = "h264";
    public int RecFps { get; set; } = 60;
    public int RecHeight { get; set; }
    public int RecBitrate { get; set; }
    public string RecEncoder { get; set; } = "auto";
    public bool RecCursor { get; set; } = true;
    public bool RecSystemAudio { get; set; } = true;
    public bool RecShowWelvavel { get; set; }
    public bool RecMic { get; set; }
    public string RecMicId { get; set; } = "";
    public string? AudioFolder { get; set; }
    public string AudioRecMic { get; set; } = "";
    public string AudioRecType { get; set; } = "wav";

    public string? QuitAppLast { get; set; }

    /// <summary>
    /// The explicit false initializers here and below match the bool default and change nothing.
    /// </summary>
    public bool HoverOpen { get; set; } = false;

    public bool AlwaysOpen { get; set; } = false;

    public bool DockPinned { get; set; } = false;

    public bool ScreenFilterGamePause { get; set; }

    public bool DrawInGames { get; set; }

    public bool Greeted { get; set; } = false;

    public bool SysInfoButtonSeen { get; set; } = false;
    public bool OverlayStatsSeen { get; set; } = false;

    public bool AltDrag { get; set; } = false;

    public bool QuietInFullscreen { get; set; } = true;

    public bool MissWhenAway { get; set; } = true;
    public bool MeetingMode { get; set; } = false;
    public bool MeetingHide { get; set; }
    public string? WeeklyDate { get; set; }

    public long TidyLastCheck { get; set; }
    public bool ConvPinned { get; set; } = false;

    public bool VoiceWake { get; set; }
    public List<string> VoiceWakeWords { get; set; } = new();
    public int VoiceSensitivity { get; set; } = 1;
    public string VoiceMic { get; set; } = "";
    public string VoiceLanguage { get; set; } = "dock";
    public string VoiceModel { get; set; } = "auto";
    public string VoiceGpuDriver { get; set; } = "";
    public string VoiceGpuOkDriver { get; set; } = "";
    public bool VoiceGpuFailed { get; set; }
    public string? SpokenLanguage { get; set; }
    public string OllamaCpu { get; set; } = "";

    public string? GitCurrent { get; set; }
    public List<string> GitRepos { get; set; } = new();

    public string? CaptionSource { get; set; } = "sys";
    public int CaptionSize { get; set; } = 26;
    public int CaptionBg { get; set; } = 70;
    public bool CaptionFrame { get; set; } = true;
    public string CaptionPos { get; set; } = "bottom";
    public string? CaptionTranslate { get; set; } = "";
    public string CaptionLang { get; set; } = "auto";
    public bool CaptionShowOriginal { get; set; }
    public List<string> CloudSkip { get; set; } = new();
    public bool CloudSync { get; set; } = true;
    public bool MeetNotesMic { get; set; } = true;
    public bool MeetAutoFolder { get; set; } = true;
    public string MeetNotesLang { get; set; } = "auto";
    public bool WelvavelAudioHealed { get; set; } = false;

    public bool CrossClip { get; set; }
    public long CrossClipSeen { get; set; }

    public string? Costume { get; set; }

    public string? Birthday { get; set; }
    public int BirthdayYear { get; set; }
    public long DockSeconds { get; set; }
    public long FirstSeen { get; set; }
    public bool NotesPending { get; set; }
    public int Interactions { get; set; }
    public long LastInteraction { get; set; }
    public long LastMissYou { get; set; }
    public long NextMissYou { get; set; }
    public string? LastMissYouLine { get; set; }

    /// <summary>
    /// Dock look: icon layout, labels, style and frame names, corner radius, shadow, glow and the
    /// distance from the top edge; a peek shows the dock for PeekSeconds and may expand it.
    /// </summary>
    public string IconLayout { get; set; } = "";
    public bool ShowLabels { get; set; }
    public string DockStyle { get; set; } = "";
    public string DockFrame { get; set; } = "";
    public int DockRadius { get; set; } = 22;
    public bool DockShadow { get; set; }
    public bool DockGlow { get; set; }
    public int DockOffsetTop { get; set; }
    public bool PeekExpand { get; set; }
    public int PeekSeconds { get; set; } = 15;
    public bool Gradient { get; set; }
    public bool Ambient { get; set; }
    public bool HideContactNames { get; set; }

    /// <summary>
    /// AI helpers: copilot and createx (a level; the page sends it as on/off), the hallucination
    /// guard with its strength, the screen mirror (reading own screen, blurring), skill scanning and
    /// cloud keywords.
    /// </summary>
    public bool Copilot { get; set; }
    public int Createx { get; set; }
    public bool Guard { get; set; }
    public int GuardStrength { get; set; }
    public bool Mirror { get; set; }
    public bool MirrorSelf { get; set; }
    public bool MirrorBlur { get; set; }
    public bool SkillScan { get; set; }
    public bool CloudKeywords { get; set; }

    /// <summary>
    /// Coordinates of the place the user named when asked for a city.
    /// </summary>
    public double? WeatherLat { get; set; }
    /// <summary>
    /// Null means no coordinates are stored; the nullable type keeps that apart from a real 0.
    /// </summary>
    public double? WeatherLon { get; set; }

    /// <summary>
    /// Returns the stored AiModels entry when it is non-blank and, for ollama, still listed.
    /// Otherwise claude falls back to ClaudeModel and ollama to a listed model. Any other provider
    /// gets the first cached model, or an empty string when nothing is cached.
    /// </summary>
    public string? ModelFor(string provider)
    {
        AiModels.TryGetValue(provider, out string? m);
        // Staleness is judged only for ollama and only when Ollama.Models has entries, so with an
        // empty model list a stored ollama choice is kept as it is.
        bool stale = !string.IsNullOrWhiteSpace(m) && provider == "ollama"
            && Ollama.Models.Count > 0 && !Ollama.Models.Any(x => x.Item1 == m);
        if (string.IsNullOrWhiteSpace(m) || stale)
        {
            if (provider == "claude") return string.IsNullOrWhiteSpace(ClaudeModel) ? "sonnet" : ClaudeModel;
            // gemma3:4b is returned when it is listed or when no models are listed; otherwise the
            // first listed model wins. For example, stored llama3 with models [qwen, mistral]
            // gives qwen, and with [qwen, gemma3:4b] gives gemma3:4b.
            if (provider == "ollama")
                return Ollama.Models.Count > 0 && !Ollama.Models.Any(x => x.Item1 == "gemma3:4b") ? Ollama.Models[0].Item1 : "gemma3:4b";
            // Takes the first model in the provider's cached order.
            if (ModelCache.TryGetValue(provider, out var l) && l.Count > 0) return l[0].Id;
            return "";
        }
        return m;
    }
    /// <summary>
    /// Stores the model the current provider resolves to now, so a later change of the model list
    /// or of the fallback does not change the user's choice.
    /// </summary>
    public void RememberModelNow() => AiModels[AiProvider] = ModelFor(AiProvider) ?? "";

    /// <summary>
    /// Only gemini and openai have stored keys; any other provider passes null to Secret.Unprotect.
    /// </summary>
    public string KeyFor(string provider) => Secret.Unprotect(provider switch
    {
        "gemini" => GeminiKey,
        "openai" => OpenAiKey,
        _ => null
    });
}

/// <summary>
/// A named folder with an optional color and icon, holding a list of item strings.
/// </summary>
sealed class FeatFolder
{
    public string? Color { get; set; }
    public string? Icon { get; set; }
    /// <summary>
    /// Each new instance gets the first 10 of the 32 hex digits of a fresh GUID as its id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 10);
    public string Name { get; set; } = "";
    public List<string> Items { get; set; } = new();
}

/// <summary>
/// A pinned entry; a non-null Items list lets it hold further PinnedApp entries, so entries can
/// nest to any depth.
/// </summary>
sealed class PinnedApp
{
    public string? Icon { get; set; }
    public List<PinnedApp>? Items { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Uses the same id scheme as FeatFolder.Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 10);
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}

/// <summary>A model a provider offers: its id and the label shown for it.</summary>
sealed record ModelInfo(string Id, string Name);

/// <summary>
/// An app that game mode closes: exe file name, shown name and full path (for its icon).
/// </summary>
sealed class QuitApp
{
    public string Exe { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}
