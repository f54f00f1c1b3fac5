namespace Welvavel;

static class Paths
{
    static readonly string RealData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Welvavel");
    static readonly string RealLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welvavel");
    /// <summary>
    /// A non-empty WELVAVEL_DATA_DIR replaces Data for every flavor, with no " Test" suffix. Local is
    /// not affected by it.
    /// </summary>
    static readonly string? DataDir = Environment.GetEnvironmentVariable("WELVAVEL_DATA_DIR") is { Length: > 0 } admin ? admin : null;
    public static readonly string Data = DataDir ?? (Flavor.Test ? RealData + " Test" : RealData);
    public static readonly string Local = Flavor.Test ? RealLocal + " Test" : RealLocal;
    /// <summary>Büyük araçlar — çeşitler arasında paylaşılır.</summary>
    public static readonly string Tools = Path.Combine(RealLocal, "araclar");

    /// <summary>
    /// This runs before the first use of any member. The copy must come before CreateDirectory,
    /// because a missing Data folder is what marks the first launch.
    /// </summary>
    static Paths()
    {
        // Test çeşidi ilk açılışta gerçek kurulumun ayarlarını/verilerini kopyalar,
        // böylece boş bir hesapla başlamaz.
        if (Flavor.Test && DataDir is null && !Directory.Exists(Data)) CopyFromReal();
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Local);
    }

    /// <summary>Ayarlar, hesap ve notlar kopyalanır; günlükler, bulut klasörü, araçlar
    /// ve ağır önbellekler kopyalanmaz.</summary>
    static void CopyFromReal()
    {
        var noData = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "log.txt", "log.old.txt", "oturum.txt", "oturum.onceki.txt", "bulut" };
        // Skips match on the bare name at any depth, so a subfolder named "bulut" is skipped
        // anywhere in the tree.
        CopyTree(RealData, Data, p => noData.Contains(Path.GetFileName(p)));
        var noLocal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "araclar", "gecmis-kayit", "kokoro", "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache",
              "DawnWebGPUCache", "GrShaderCache", "GraphiteDawnCache", "ShaderCache", "CacheStorage", "ScriptCache", "Crashpad" };
        // The filtre- prefix excludes every entry whose name starts with it, files and folders
        // alike.
        CopyTree(RealLocal, Local, p => noLocal.Contains(Path.GetFileName(p)) || Path.GetFileName(p).StartsWith("filtre-", StringComparison.OrdinalIgnoreCase));
    }

    public static string Of(string name) => Path.Combine(Data, name);

    /// <summary>
    /// Existing target files are overwritten. A copy that fails is ignored per file, so a locked
    /// file leaves a partial tree.
    /// </summary>
    internal static void CopyTree(string from, string to, Func<string, bool> skip)
    {
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from))
            if (!skip(f)) try { File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true); } catch { }
        foreach (var d in Directory.EnumerateDirectories(from))
            if (!skip(d)) CopyTree(d, Path.Combine(to, Path.GetFileName(d)), skip);
    }
}
