using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text.Json;

namespace Welvavel;

// DalriFen'ın Welvavel tarafı: yardımcının yayınladığı CPU sıcaklığı ve oyunların FPS'i,
// kurulu sürümü ve yeni sürümü.
static class SensorHelper
{
    // DalriFen'ın yayınladığı iki bölge (DalriFen/src/DalriFen: Program.TempMap, Fps.MapName).
    const string TempMap = @"Global\WelvavelTemp", FpsMap = @"Global\WelvavelFps";

    /// <summary>
    /// DalriFen writes the temperature about once a second; a reading older than this means the
    /// helper stopped (or Welvavel outlived it), so it is not shown.
    /// </summary>
    const long TempMaxAgeMs = 5000;

    /// <summary>Yardımcının en yeni sürümünün adresi; WELVAVEL_HELPER_URL boş değilse o.</summary>
    static string LatestUrl => Environment.GetEnvironmentVariable("WELVAVEL_HELPER_URL") is { Length: > 0 } url
        ? url : "https://updates.example/dalrifen/latest.json";

    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>DalriFen'ın kurulduğu yer (kurulum kendini Program Files\DalriFen'a kopyalar).</summary>
    public static string InstalledExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalriFen", "DalriFen.exe");

    public static bool Installed => File.Exists(InstalledExe);

    /// <summary>Kurulu yardımcının dosya sürümü (üç parça); kurulu değilse ya da okunamazsa null.</summary>
    public static Version? InstalledVersion
    {
        get
        {
            try
            {
                if (!Installed) return null;
                var v = FileVersionInfo.GetVersionInfo(InstalledExe);
                return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart);
            }
            catch { return null; }
        }
    }

    /// <summary>Son bakışta bulunan en yeni sürüm; hiç bakılmadıysa null.</summary>
    public static Version? Latest { get; private set; }
    static long latestAt;

    /// <summary>
    /// A newer release than the installed helper exists. Only the first three parts count, as the
    /// notice shows them: 1.2.0 and 1.2.0.5 are the same release.
    /// </summary>
    public static bool Outdated => InstalledVersion is { } have && Latest is { } latest && Three(latest) > Three(have);

    static Version Three(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>
    /// Asks the release address for the newest version ({"version":"1.2.3"}). Without force an
    /// answer younger than an hour is reused. A failed request throws; Latest keeps its old value.
    /// </summary>
    public static async Task CheckLatestAsync(bool force)
    {
        if (!force && Latest != null && Time.NowMs - latestAt < 3600_000) return;
        using var doc = JsonDocument.Parse(await http.GetStringAsync(LatestUrl));
        var text = Json.Str(doc.RootElement, "version").TrimStart('v', 'V');
        if (!Version.TryParse(text, out var v))
            throw new FormatException(L.T("Sürüm bilgisi okunamadı: ", "Couldn't read the version: ") + text);
        Latest = v;
        latestAt = Time.NowMs;
    }

    /// <summary>
    /// The helper can be updated from here: its installer ships beside Welvavel, so Update runs it
    /// (Windows asks for admin approval once). Otherwise the user downloads it.
    /// </summary>
    public static bool Available => File.Exists(Path.Combine(AppContext.BaseDirectory, "DalriFen.exe"));

    /// <summary>CPU sıcaklığı (°C), DalriFen yayınlıyorsa; bölge yoksa ya da okuma eskiyse null.</summary>
    public static double? Read()
    {
        try
        {
            using var map = MemoryMappedFile.OpenExisting(TempMap, MemoryMappedFileRights.Read);
            using var v = map.CreateViewAccessor(0, 16, MemoryMappedFileAccess.Read);
            double t = v.ReadDouble(0);
            long at = v.ReadInt64(8);
            // A map that was created but never written holds zero time: no reading yet.
            if (at == 0 || DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - at > TempMaxAgeMs) return null;
            return double.IsNaN(t) || double.IsInfinity(t) ? null : t;
        }
        catch { return null; }   // bölge yok: yardımcı çalışmıyor
    }

    /// <summary>Bir sürecin DalriFen'ın ETW'den saydığı FPS'i; yardımcı yayınlamıyorsa null.</summary>
    public static FpsShared.Sample? Fps(int pid) => FpsShared.Read(FpsMap, pid);

    /// <summary>
    /// DalriFen publishes FPS right now: a fresh, healthy map (an older helper only wrote the
    /// temperature). Checked at most twice a second, since the overlay and bench ask every tick.
    /// </summary>
    public static bool FpsCapable
    {
        get
        {
            if (Time.NowMs - capableAt < 500) return capable;
            capableAt = Time.NowMs;
            return capable = FpsShared.Read(FpsMap, 0) != null;
        }
    }
    static bool capable;
    static long capableAt = long.MinValue / 2;
}
