using System.Security.Cryptography;
using System.Text;

namespace Welvavel;

/// <summary>Saklanan anahtar, parola ve adresler için DPAPI (bu kullanıcıya bağlı): düz metin ↔ base64.</summary>
static class Secret
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Welvavel.gizli.v1");

    public static string? Protect(string? plain)
    {
        if (plain == null) return null;
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>Null ya da çözülemeyen değer (başka kullanıcı/makine, bozuk) null döner.</summary>
    public static string? Unprotect(string? cipher)
    {
        if (string.IsNullOrEmpty(cipher)) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cipher), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { Log.Write("gizli", "çözülemedi: " + ex.GetType().Name); return null; }
    }
}
