using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace DalriFen;

// Üç kip: argümansız kurulum penceresi, --setup (yönetici olarak kurulum), --service (görev zamanlayıcının
// başlattığı yayıncı: FPS ve CPU sıcaklığı Welvavel açık kaldıkça paylaşımlı belleğe yazılır).
static class Program
{
    const string TaskName = "DalriFen", ServiceArg = "--service";
    /// <summary>
    /// CPU temperature for Welvavel's SensorHelper.Read: offset 0 the reading in °C as a double,
    /// offset 8 the Unix time in ms of that reading (a reader drops an old one, as with FpsShared).
    /// </summary>
    const string TempMap = @"Global\WelvavelTemp";
    const int TempSize = 16;

    public static string InstalledExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalriFen", "DalriFen.exe");
    static string LogFile => Path.Combine(Path.GetTempPath(), "DalriFen.log");

    // PawnIO'nun resmî kurulum dosyası; DALRIFEN_PAWNIO_URL boş değilse onun yerine (denemede bu makineyi gösterir).
    static string PawnIoUrl => Environment.GetEnvironmentVariable("DALRIFEN_PAWNIO_URL") is { Length: > 0 } url
        ? url : "https://github.com/namazso/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe";

    static int Main(string[] args)
    {
        var mode = args.FirstOrDefault();
        var code = mode switch
        {
            "--setup" => Setup(),
            ServiceArg => Service(),
            _ => Installer.Run(),
        };
        Log((mode ?? "kurulum penceresi") + " bitti, çıkış kodu " + code);
        return code;
    }

    public static bool Elevated() => new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);

    /// <summary>
    /// Exit codes as Installer.Run shows them: 5 not elevated, 20 download, 21 signature, 22 PawnIO's
    /// own setup, 30 Task Scheduler; 3010 when PawnIO asks for a restart. A failed copy returns the
    /// Win32 code of its exception (5 for access denied).
    /// </summary>
    public static int Setup()
    {
        if (!Elevated()) return 5;
        var setup = Path.Combine(Path.GetTempPath(), "PawnIO_setup.exe");
        try
        {
            try
            {
                using var http = new HttpClient();
                File.WriteAllBytes(setup, http.GetByteArrayAsync(PawnIoUrl).GetAwaiter().GetResult());
            }
            catch (Exception e) { Log("PawnIO indirilemedi: " + e.Message); return 20; }
            if (!Signed(setup)) { Log("PawnIO'nun imzası doğrulanamadı"); return 21; }
            var pawnio = Run(setup, "-install -silent");
            if (pawnio is not (0 or 3010)) { Log("PawnIO kurulamadı: " + pawnio); return 22; }

            // Çalışan eski sürüm dosyayı kilitlemesin diye görev önce durdurulur.
            Run("schtasks.exe", "/End /TN " + TaskName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(InstalledExe)!);
                var self = typeof(Program).Assembly.Location;
                if (!string.Equals(self, InstalledExe, StringComparison.OrdinalIgnoreCase)) File.Copy(self, InstalledExe, true);
            }
            catch (Exception e) { Log("Yardımcı kopyalanamadı: " + e.Message); return e.HResult & 0xFFFF; }
            // Oturum açılınca en yüksek yetkiyle başlar; kurulumdan hemen sonra da bir kez.
            if (Run("schtasks.exe", $"/Create /F /TN {TaskName} /SC ONLOGON /RL HIGHEST /TR \"\\\"{InstalledExe}\\\" {ServiceArg}\"") != 0) return 30;
            Run("schtasks.exe", "/Run /TN " + TaskName);
            Log("Kurulum tamam" + (pawnio == 3010 ? "; PawnIO için yeniden başlatma gerekiyor" : ""));
            return pawnio;
        }
        finally { try { File.Delete(setup); } catch { } }
    }

    /// <summary>The file's Authenticode certificate must chain to a trusted root; false when unsigned.</summary>
    static bool Signed(string file)
    {
        try
        {
            using var chain = new X509Chain();
            return chain.Build(new X509Certificate2(X509Certificate.CreateFromSignedFile(file)));
        }
        catch (CryptographicException) { return false; }
    }

    // Çıkış kodu; başlatılamazsa -1.
    static int Run(string exe, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true })!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Exception e) { Log(exe + " başlatılamadı: " + e.Message); return -1; }
    }

    static int Service()
    {
        // Sıcaklık arka planda yayınlanır; süreç Fps.Run bitince (Welvavel kapandıktan ~15 sn sonra) kapanır.
        new Thread(PublishTemp) { IsBackground = true }.Start();
        return Fps.Run();
    }

    static void PublishTemp()
    {
        var view = SharedView(TempMap, TempSize);
        using var cpu = PawnIO.CpuSensor.Open();
        if (view == 0 || cpu == null) { Log("Sıcaklık yayınlanmıyor: " + (view == 0 ? "paylaşımlı bölge" : "PawnIO sürücüsü") + " açılamadı"); return; }
        while (true)
        {
            if (cpu.Temperature() is { } t)
            {
                Marshal.WriteInt64(view, 0, BitConverter.DoubleToInt64Bits(t));
                Marshal.WriteInt64(view, 8, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
            Thread.Sleep(1000);
        }
    }

    /// <summary>Kept for the life of the process: a base pointer handed out stays valid.</summary>
    static readonly List<IDisposable> views = [];

    /// <summary>
    /// Creates (or opens) a named map and returns its base pointer, or 0 on failure. The elevated
    /// helper makes it readable by every signed-in user, so the non-elevated Welvavel can open it.
    /// </summary>
    public static nint SharedView(string name, int size)
    {
        try
        {
            var security = new MemoryMappedFileSecurity();
            security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), MemoryMappedFileRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), MemoryMappedFileRights.Read, AccessControlType.Allow));
            var map = MemoryMappedFile.CreateOrOpen(name, size, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, security, HandleInheritability.None);
            var view = map.CreateViewAccessor(0, size);
            lock (views) { views.Add(map); views.Add(view); }
            return view.SafeMemoryMappedViewHandle.DangerousGetHandle() + (nint)view.PointerOffset;
        }
        catch (Exception e) { Log(name + " açılamadı: " + e.Message); return 0; }
    }

    static readonly object gate = new();

    // Kayıt %TEMP%\DalriFen.log'a (yükseltilmiş kopya da aynı kullanıcınınkine) ve konsola yazılır.
    public static void Log(string text)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text;
        lock (gate)
        {
            Console.WriteLine(line);
            try { File.AppendAllText(LogFile, line + Environment.NewLine); } catch { }
        }
    }
}
