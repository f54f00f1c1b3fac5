/*
 * Reports which installed copies of the app are older than RoomsCompat, the version community
 * rooms are known to work with. Find gathers a version from each source it can read: a per-user
 * install folder, each Steam library holding the app's manifest, and the current user's Store
 * packages. A source that fails is logged and skipped. Parse trims each version to at most three
 * parts, and Outdated returns the app's own version alongside the outdated list.
 */
using System; using System.IO; using System.Text; using System.Collections.Generic; using System.Linq;
using System.Diagnostics; using System.Windows.Forms; using Microsoft.Win32; using Windows.Management.Deployment;

namespace Welvavel;

/// Scan what's installed to decide whether the community rooms still work: rooms are only known to
/// talk to Welvavel 1.8.271. Reports Beta (its own exe's version), Steam (its exe's version), and Store
/// (its package's version).
internal static class WelvavelInstalls
{
    public const string RoomsCompat = "1.8.271";

    private const uint SteamApp = 5473640;
    private const string StoreName = "WelvavelAssistant.WelvavelAssistant";

    public static List<(string where, Version ver)> Find()
    {
        var list = new List<(string where, Version ver)>();
        // Versions that are missing or will not parse are left out of the list.
        void add(string where, string? v) { var t = Parse(v); if (t != null) list.Add((where, t)); }

        add("beta", ExeVersion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            "WelvavelAssistant", "current", "Welvavel.exe")));

        try
        {
            // SteamExes is lazy, so its registry and file reads run during this loop, inside this
            // try.
            foreach (var exe in SteamExes()) add("steam", ExeVersion(exe));
        }
        catch (Exception e) { Log.Write("rooms", "Steam'deki Welvavel okunamadı: " + e.Message); }

        try
        {
            // Store versions are written as major.minor.build, dropping the revision.
            foreach (var p in new PackageManager().FindPackagesForUser(""))
                if (p.Id.Name == StoreName) { var v = p.Id.Version; add("store", $"{v.Major}.{v.Minor}.{v.Build}"); }
        }
        catch (Exception e) { Log.Write("rooms", "Store'daki Welvavel okunamadı: " + e.Message); }

        return list;
    }

    public static object Outdated()
    {
        var compat = Version.Parse(RoomsCompat);
        var outdated = Find().Where(f => f.ver < compat).Select(f => new { where = f.where, v = f.ver.ToString(3) }).ToList();
        if (outdated.Count > 0)
            Log.Write("rooms", "eski Welvavel: " + string.Join(", ", outdated.Select(o => o.where + " " + o.v)));
        // Build metadata after "+" is stripped from the app's own version as well.
        return new { installed = Application.ProductVersion.Split('+')[0], outdated };
    }

    static Version? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Split('+')[0].Trim();
        return Version.TryParse(s, out var v) ? new Version(v.Major, v.Minor, Math.Max(0, v.Build)) : null;
    }

    static string? ExeVersion(string exe)
    {
        // A missing file or unreadable version info yields null, which add skips.
        try { return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).ProductVersion : null; }
        catch { return null; }
    }

    static IEnumerable<string> SteamExes()
    {
        // Without a SteamPath value for the current user there is nothing to scan.
        if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is not string raw || raw.Length == 0) yield break;
        var root = Path.GetFullPath(raw.Replace('/', '\\'));
        var libs = new List<string> { root };
        var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        // Extra libraries come from libraryfolders.vdf. Each must exist and is added only once,
        // compared by full path with case ignored.
        if (File.Exists(vdf))
            foreach (var lib in Vdf.Obj(Vdf.Parse(File.ReadAllText(vdf)), "libraryfolders") is { } paths
                ? paths.Values.OfType<Dictionary<string, object?>>() : [])
                if (lib.GetValueOrDefault("path") is string p && Directory.Exists(p) && !libs.Contains(Path.GetFullPath(p), StringComparer.OrdinalIgnoreCase))
                    libs.Add(Path.GetFullPath(p));

        foreach (var lib in libs)
        {
            // A library holds the app only if it has a manifest for this app id.
            var manifest = Path.Combine(lib, "steamapps", $"appmanifest_{SteamApp}.acf");
            if (!File.Exists(manifest)) continue;
            string? dir = null;
            try { dir = Vdf.Obj(Vdf.Parse(File.ReadAllText(manifest)), "AppState") is { } st ? Vdf.Str(st, "installdir") : null; }
            catch { }
            if (string.IsNullOrEmpty(dir)) continue;
            // The exe may not exist at this path; ExeVersion checks for that.
            yield return Path.Combine(lib, "steamapps", "common", dir, "Welvavel.exe");
        }
    }
}
