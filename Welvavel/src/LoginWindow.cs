using System.Diagnostics;
using System.Drawing;

namespace Welvavel;

/// <summary>
/// Giriş sayfaları: sağlayıcının onay sayfası sistem tarayıcısında açılır (MailOAuth, RFC 8252),
/// platform girişleri kendi penceremizde (MusicTaste); ikisi de buradan.
/// </summary>
internal static class LoginWindow
{
    /// <summary>Opens the address in the user's default browser; a browser that can't be started
    /// is an error the sign-in shows, not a five-minute wait.</summary>
    public static void OpenInBrowser(string url)
    {
        try
        {
            // Mono's shell execute finds xdg-open but doesn't start it: outside Windows xdg-open is run itself.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }
                : new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e)
        {
            Log.Write("giriş", "tarayıcı açılamadı: " + e.Message);
            throw new InvalidOperationException(L.T("Tarayıcı açılamadı: ", "Couldn't open the browser: ") + e.Message);
        }
    }

    /// <summary>A login window's bounds: the size at 96 DPI times the scale, no larger than the work
    /// area, centred in it.</summary>
    public static Rectangle Place(Rectangle workArea, Size size, float scale)
    {
        int w = Math.Min(workArea.Width, (int)(size.Width * scale)), h = Math.Min(workArea.Height, (int)(size.Height * scale));
        return new Rectangle(workArea.Left + (workArea.Width - w) / 2, workArea.Top + (workArea.Height - h) / 2, w, h);
    }
}
