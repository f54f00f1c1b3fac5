using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Welvavel;

/// <summary>
/// davet bağlantısı `heydave://r/<kod>` — oda kodunu taşır. Kayıtlı protokol
/// ve komut satırı argümanı aynı kodu besler.
/// </summary>
internal static class InviteLink
{
    public const string Scheme = "heydave";

    /// <summary>
    /// Açılırken gelen bağlantı, ANA PENCERE HAZIR OLMADAN gelir — burada
    /// bekletilir.
    /// </summary>
    private static string PendingFile => Paths.Of("open-link.txt");

    /// <summary>
    /// Argümanlardan ilk `heydave:` bağlantısı; yoksa null.
    /// </summary>
    public static string? FromArgs(string[] args) =>
        args.FirstOrDefault(a => a.StartsWith("heydave:", StringComparison.OrdinalIgnoreCase));

    /// <summary>Bağlantıyı BIRAK — iki süreç aynı anda yazarsa son kazanan
    /// yazar.</summary>
    public static void Leave(string url)
    {
        try { File.WriteAllText(PendingFile, url); } catch { }
    }

    /// <summary>Dosyayı OKU ve sil.</summary>
    public static string? Take()
    {
        try
        {
            // Reading then deleting means a link is delivered at most once; a second Take returns
            // null.
            if (!File.Exists(PendingFile)) return null;
            var u = File.ReadAllText(PendingFile);
            File.Delete(PendingFile);
            return u;
        }
        catch { return null; }
    }

    /// <summary>Oda kodu: `heydave://r/<kod>` (ya da `heydave:r/<kod>`);
    /// uymazsa null.</summary>
    public static string? RoomPart(string url)
    {
        var m = Regex.Match(url.Trim(),
            @"^heydave:(?://)?r/([0-9A-Za-z~_\-]{12,600})/?$",
            RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>CurrentUser altında (yönetici istemez). Paketli, test ve
    /// ayrı veri dizinli süreçler kaydı DEĞİŞTİRMEZ.</summary>
    public static void Register()
    {
        if (AppPackage.IsPackaged || Flavor.Test || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WELVAVEL_DATA_DIR")))
            return;
        try
        {
            // Uygulamanın KENDİ exe'si — `dotnet run` altında dotnet.exe olurdu.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            var cmd = $"\"{exe}\" \"%1\"";
            // Rooms kanalı, başka bir exe'nin hâlâ var olan kaydını ezmez.
            if (Flavor.Rooms) { var o = RegisteredExe(); if (o != null && !string.Equals(o, exe, StringComparison.OrdinalIgnoreCase) && File.Exists(o)) return; }
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\heydave");
            using var c = k.CreateSubKey(@"shell\open\command");
            // Returning early when the command and "URL Protocol" already match keeps repeated
            // starts from rewriting the registry.
            if (c.GetValue("") as string == cmd && k.GetValue("URL Protocol") != null/* zaten doğru */) return;
            k.SetValue("", "URL:Welvavel Rooms"); k.SetValue("URL Protocol", "");
            using (var ic = k.CreateSubKey("DefaultIcon")) ic.SetValue("", $"\"{exe}\",0");
            c.SetValue("", cmd);
        }
        catch (Exception ex) { Log.Write("app", "davet bağlantısı kaydı: " + ex.Message); }
    }


    /// <summary>Şu an KAYITLI exe (komut satırından).</summary>
    private static string? RegisteredExe()
    {
        try
        {
            using var c = Registry.CurrentUser.OpenSubKey(@"Software\Classes\heydave\shell\open\command");
            var cmd = c?.GetValue("") as string;
            if (string.IsNullOrEmpty(cmd)) return null;
            int i;
            // A quoted command yields the text between the first two quotes, so paths with spaces
            // survive; unquoted commands are cut at the first space.
            if (cmd.StartsWith('"') && (i = cmd.IndexOf('"', 1)) > 0) return cmd.Substring(1, i - 1);
            return cmd.Split(' ')[0];
        }
        catch { return null; }
    }

    /// <summary>Kaydı kaldırır. Paketli ve test süreçleri kaydı SİLEMEZ;
    /// Rooms kanalı yalnız kendi exe'sinin kaydını siler.</summary>
    public static void Unregister()
    {
        if (AppPackage.IsPackaged || Flavor.Test) return;
        // Comparing against the registered exe keeps a Rooms build from deleting a registration
        // that another install owns.
        if (Flavor.Rooms && !string.Equals(RegisteredExe(), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) return;
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\heydave", false); }
        catch { }
    }
}
