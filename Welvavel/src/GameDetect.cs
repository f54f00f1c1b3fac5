/*
 * Classifies the foreground window's process as a game or an everyday app from its lowercased
 * executable path, matched against folder substrings. Both foreground checks share a pid-to-path
 * cache. Paths come from an ntdll query into a 2048-byte buffer that the code allocates itself. A
 * separate check scans every process name for anti-cheat services and reuses its answer for five
 * seconds.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Welvavel;

/// <summary>Detects a foreground video game by checking whether its executable lives under a known game-library folder (Steam, Epic, Riot, Xbox, etc.).</summary>
internal static class GameDetect
{
    /// <summary>
    /// Matched as substrings of the whole lowercased path, and the backslash on each side stops a
    /// longer folder name such as "mygames" from matching "\games\".
    /// </summary>
    private static readonly string[] GameDirs =
    [
        @"\steamapps\common\",
        @"\epic games\",
        @"\riot games\",
        @"\xboxgames\",
        @"\ea games\",
        @"\origin games\",
        @"\ubisoft game launcher\games\",
        @"\gog galaxy\games\",
        @"\gog games\",
        @"\rockstar games\",
        @"\call of duty\",
        @"\overwatch\",
        @"\world of warcraft\",
        @"\hearthstone\",
        @"\diablo iv\",
        @"\games\",
    ];

    /// <summary>Everything that lives in those same folders but isn't a game you're playing: launchers, updaters, shared redistributables and engine tools.</summary>
    private static readonly string[] NotGames =
    [
        @"\riot client\",
        @"\launcher\",
        @"\epic online services\",
        @"\steamworks shared\",
        @"\ue_4.", @"\ue_5.",
        @"\unrealeditor", "\uE4EDitor", @"\unrealinsights", @"\unrealfrontend",
    ];

    /// <summary>
    /// Matched against ProcessName, which has no ".exe" extension, ignoring case.
    /// </summary>
    private static readonly HashSet<string> AntiCheats = new(StringComparer.OrdinalIgnoreCase)
    {
        "EasyAntiCheat", "EasyAntiCheat_EOS", "EasyAntiCheat_x64",
        "BEService", "BEService_x64",                                // BattlEye
        "EAAntiCheat.GameService", "EAAntiCheat.GameServiceLauncher",
        "SGuard64", "SGuardSvc64",
        "GameMon", "GameMon64",                                      // GameGuard
        "PnkBstrA", "PnkBstrB",                                      // PunkBuster
        "mhyprot3",
    };

    /// <summary>
    /// Shared by both foreground checks, keyed by pid. An empty path from a failed lookup is cached
    /// too, so it is not queried again until the cache is cleared.
    /// </summary>
    private static readonly Dictionary<uint, string> paths = [];

    /// <summary>
    /// Matched against the file name without its extension; ignoring case lets the lowercased path
    /// still hit entries such as "WINWORD".
    /// </summary>
    private static readonly HashSet<string> Apps = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "arc", "zen", "librewolf", "waterfox", "floorp",
        "browser", "chromium", "thorium", "iexplore", "yandex",
        "vlc", "mpc-hc", "mpc-hc64", "mpc-be", "mpc-be64", "potplayer", "potplayer64", "potplayermini", "potplayermini64",
        "mpv", "wmplayer", "Video.UI", "Microsoft.Media.Player", "ApplicationFrameHost",
        "Photos", "Microsoft.Photos", "PhotosApp", "Spotify", "Stremio",
        "POWERPNT", "WINWORD", "EXCEL", "ONENOTE", "Acrobat", "AcroRd32", "SumatraPDF",
        "explorer", "notepad", "Code", "devenv",
        "Teams", "ms-teams", "Zoom", "Discord", "slack", "obs64",
        "Figma", "Photoshop", "Illustrator",
    };

    /// <summary>When the process list was last scanned for anti-cheat services; the result is reused for five seconds.</summary>
    private static long acAt;

    private static bool acRunning;

    public static bool AntiCheatRunning
    {
        get
        {
            // Example: a read at 12000 ms after a scan at 8000 ms returns the stored answer
            // without scanning.
            if (Time.NowMs - acAt < 5000)
                return acRunning;
            // The timestamp is set before scanning, so if the scan throws, the old answer is kept
            // and no new scan runs for another five seconds.
            acAt = Time.NowMs;
            try
            {
                var found = false;
                foreach (var process in Process.GetProcesses())
                {
                    // The loop keeps going after a match so that every Process object still gets
                    // disposed.
                    if (!found && AntiCheats.Contains(process.ProcessName))
                        found = true;
                    process.Dispose();
                }
                acRunning = found;
            }
            catch { }
            return acRunning;
        }
    }

    /// <summary>Whether the foreground window is a known browser, media, document or everyday app that isn't installed in a game folder.</summary>
    public static bool ForegroundIsApp()
    {
        var pid = Native.ForegroundPid();
        if (pid == 0)
            return false;
        if (!paths.TryGetValue(pid, out var path))
        {
            // The whole cache is dropped once it holds more than 200 pids, which bounds its size.
            if (paths.Count > 200)
                paths.Clear();
            paths[pid] = path = ImagePath(pid).ToLowerInvariant();
        }
        // Example: "c:\games\chrome.exe" has a listed name but lies under "\games\", so it is not
        // counted as an app.
        return path.Length > 0 && Apps.Contains(Path.GetFileNameWithoutExtension(path))
            && !GameDirs.Any(path.Contains);
    }

    public static bool ForegroundIsGame()
    {
        var pid = Native.ForegroundPid();
        // The app's own window never counts as a game.
        if (pid == 0 || pid == Environment.ProcessId)
            return false;
        if (!paths.TryGetValue(pid, out var path))
        {
            if (paths.Count > 200)
                paths.Clear();
            paths[pid] = path = ImagePath(pid).ToLowerInvariant();
        }
        // Example: "d:\steamapps\common\x\launcher\run.exe" matches a game folder but also
        // "\launcher\", so the result is false.
        if (path.Length == 0 || !GameDirs.Any(path.Contains) || NotGames.Any(path.Contains))
            return false;
        // For a path under a Steam app, GameLibrary's verdict on that app decides; any other path
        // that got this far counts as a game.
        if (GameLibrary.SteamAppAt(path) is { } steamApp)
            return !GameLibrary.NotAGame(steamApp.Item2);
        return true;
    }

    /// <summary>Whether a process with this pid still exists at all.</summary>
    public static bool Alive(uint pid) => pid != 0 && ImagePath(pid).Length > 0;

    public static string ImagePath(uint pid)
    {
        // 2048 bytes hold 1024 UTF-16 characters, and MaximumLength is given in bytes to match.
        var buffer = Marshal.AllocHGlobal(2048);
        try
        {
            var info = new SYSTEM_PROCESS_ID_INFORMATION { ProcessId = (nint)pid, ImageName = new() { MaximumLength = 2048, Buffer = buffer } };
            // Any nonzero status yields an empty string, which callers read as "no process".
            if (NtQuerySystemInformation(88, ref info, Marshal.SizeOf<SYSTEM_PROCESS_ID_INFORMATION>(), out _) != 0)
                return "";
            // Length is in bytes, so it is halved to get a character count.
            return Marshal.PtrToStringUni(info.ImageName.Buffer, info.ImageName.Length / 2) ?? "";
        }
        catch { return ""; }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int cls, ref SYSTEM_PROCESS_ID_INFORMATION info, int len, out int retLen);

    /// <summary>
    /// The fields follow the native layout: byte lengths first, then the buffer pointer.
    /// </summary>
    private struct UNICODE_STRING
    {
        public ushort Length, MaximumLength;
        public nint Buffer;
    }

    private struct SYSTEM_PROCESS_ID_INFORMATION
    {
        public nint ProcessId;
        public UNICODE_STRING ImageName;
    }
}
