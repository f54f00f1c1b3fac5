using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace Welvavel;

/// <summary>Is the camera or mic in use by a call/meeting client right now? Reads the Windows privacy-state
/// each microphone/webcam app writes under HKCU ConsentStore — no audio APIs, no permissions, no topics.
/// A non-zero LastUsedTimeStart with LastUsedTimeStop 0 means "in use".</summary>
internal static class MeetingWatch
{
    static readonly Dictionary<string, string> Apps = new(StringComparer.OrdinalIgnoreCase)
    {
        // exe name → friendly name. Only checked while its registry slot says "in use".
        ["ms-teams.exe"] = "Teams", ["teams.exe"] = "Teams",
        ["zoom.exe"] = "Zoom", ["cpthost.exe"] = "Zoom",
        ["webex.exe"] = "Webex", ["ciscocollabhost.exe"] = "Webex", ["webexmta.exe"] = "Webex", ["atmgr.exe"] = "Webex",
        ["skype.exe"] = "Skype", ["discord.exe"] = "Discord", ["slack.exe"] = "Slack",
        ["whatsapp.exe"] = "WhatsApp", ["telegram.exe"] = "Telegram", ["signal.exe"] = "Signal", ["viber.exe"] = "Viber", ["messenger.exe"] = "Messenger",
        ["g2mcomm.exe"] = "GoTo Meeting", ["gotomeeting.exe"] = "GoTo Meeting", ["ringcentral.exe"] = "RingCentral", ["lync.exe"] = "Skype for Business",
        ["element.exe"] = "Element", ["jitsi meet.exe"] = "Jitsi",
        // In-browser calls (Whereby, Meet, Starface web client, …).
        ["chrome.exe"] = "browser", ["msedge.exe"] = "browser", ["firefox.exe"] = "browser",
        ["brave.exe"] = "browser", ["opera.exe"] = "browser", ["vivaldi.exe"] = "browser", ["arc.exe"] = "browser", ["zen.exe"] = "browser",
    };

    // Packaged (Store) app folders under …\ConsentStore\<cam|mic>\ contain the package name.
    static readonly (string Pkg, string Name)[] Packages =
    {
        ("MSTeams", "Teams"), ("MicrosoftTeams", "Teams"), ("SkypeApp", "Skype"), ("WhatsAppDesktop", "WhatsApp"),
        ("TelegramDesktop", "Telegram"), ("Zoom", "Zoom"), ("Messenger", "Messenger"), ("YourPhone", "Phone Link"), ("Webex", "Webex"),
    };

    const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    /// <summary>The name of whatever meeting app holds the camera/mic right now, or null if none.</summary>
    public static string? Detect()
    {
        // Any registry or process failure is logged and treated as no meeting.
        try
        {
            // Microphone is scanned before webcam, and the first match returns, so one in-use slot
            // is enough.
            foreach (var cap in new[] { "microphone", "webcam" })
            {
                using var root = Registry.CurrentUser.OpenSubKey(Store + cap);
                if (root == null) continue;
                foreach (var sub in root.GetSubKeyNames())
                {
                    // NonPackaged holds desktop apps and is handled separately below.
                    if (sub == "NonPackaged") continue;
                    // Matching is by substring, so the first entry in Packages whose name occurs
                    // anywhere in the folder name wins. Order matters, e.g. "MSTeams" is tested
                    // before "Zoom".
                    var pkg = Packages.FirstOrDefault(p => sub.Contains(p.Pkg, StringComparison.OrdinalIgnoreCase));
                    // Packaged apps get no process check, only the registry state.
                    if (pkg.Name != null && InUse(root, sub)) return pkg.Name;
                }
                using var np = root.OpenSubKey("NonPackaged");     // desktop apps: one subkey per exe path
                if (np == null) continue;
                foreach (var key in np.GetSubKeyNames())
                {
                    // NonPackaged subkeys encode the exe path with '#' as separator, so the text
                    // after the last '#' is the file name, e.g. "C:#Apps#zoom.exe" gives
                    // "zoom.exe". With no '#', LastIndexOf gives -1 and the whole key is used.
                    var exe = key[(key.LastIndexOf('#') + 1)..];
                    // Only listed exes are checked. The registry must say in use and a process
                    // with that name must exist.
                    if (Apps.TryGetValue(exe, out var name) && InUse(np, key) && Running(exe)) return name;
                }
            }
        }
        catch (Exception ex) { Log.Write("toplantı", $"okunamadı: {ex.Message}"); }
        return null;
    }

    static bool InUse(RegistryKey parent, string name)
    {
        using var k = parent.OpenSubKey(name);
        // Both values must be REG_QWORD (long). A missing or differently typed value fails the
        // pattern, so the slot counts as not in use.
        return k?.GetValue("LastUsedTimeStart") is long start && start > 0
            && k.GetValue("LastUsedTimeStop") is long stop && stop == 0;
    }

    // A stale start without a stop (app crashed) shouldn't count — make sure the process still runs.
    static bool Running(string exe)
    {
        // GetProcessesByName wants the name without ".exe".
        var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
        bool some = procs.Length > 0;
        foreach (var p in procs) p.Dispose();
        return some;
    }
}

// • MeetNote — model -------------------------------------------------------------------------------------------------

/// <summary>One timestamped line of a meeting transcript. At is the line's audio position.</summary>
internal sealed class MeetLine { public double At { get; set; } public string Text { get; set; } = ""; }

/// <summary>A saved meeting note. Started/Updated are Unix seconds; Folder is a MeetFolder id, empty at the top level.</summary>
internal sealed class MeetNote
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public long Started { get; set; }
    public long Updated { get; set; }
    public int Minutes { get; set; }
    public string App { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Todos { get; set; } = new();
    public List<MeetLine> Lines { get; set; } = new();
}

/// <summary>A folder of meeting notes. Created is Unix seconds.</summary>
internal sealed class MeetFolder { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public long Created { get; set; } }

internal sealed class MeetData
{
    public List<MeetFolder> Folders { get; set; } = new();
    public List<MeetNote> Notes { get; set; } = new();
}
