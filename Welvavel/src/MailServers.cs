/*
 * Finds IMAP and SMTP server settings for a mail address in three stages: a built-in table of
 * known providers matched on the address's domain, then the domain's primary MX host read through
 * the Windows DNS API, then an ISPDB autoconfig XML fetched for the domain. If that fetch finds
 * nothing, it retries with the last two labels of the MX host. Network and parse failures in the
 * later stages become null, so DetectAsync returns null when nothing matches and the caller falls
 * back to manual entry. AppPasswordPage turns the Provider tag carried by a Servers value into a
 * display name and an optional page.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Welvavel;

/// <summary>
/// Sunucu adreslerini otomatik saptar:
/// bilinen sağlayıcı → DNS MX kaydı (+ üst alanı) → Thunderbird ISPDB.
/// Son çare gene de manuel giriştir.
/// </summary>
internal static class MailServers
{
    /// <summary>
    /// Provider stays null for the gmx entry and for every result built from ISPDB, so
    /// AppPasswordPage returns an empty name for those.
    /// </summary>
    public sealed record Servers(string Imap, int ImapPort, string Smtp, int SmtpPort, string? Provider = null);

    public static readonly Servers Google = new("imap.gmail.com", 993, "smtp.gmail.com", 465, "google");
    public static readonly Servers Microsoft = new("outlook.office365.com", 993, "smtp-mail.outlook.com", 587, "microsoft");

    /// <summary>
    /// Matching is exact on the whole lowercased domain, so a subdomain such as "mail.gmail.com"
    /// misses this table and goes on to the MX lookup.
    /// </summary>
    private static readonly (string[] Domains, Servers S)[] Known =
    {
        (new[] { "gmail.com", "googlemail.com" }, Google),
        (new[] { "outlook.com", "hotmail.com", "live.com", "msn.com", "outlook.com.tr", "hotmail.com.tr", "windowslive.com" }, Microsoft),
        (new[] { "yahoo.com", "yahoo.com.tr", "ymail.com", "rocketmail.com" }, new Servers("imap.mail.yahoo.com", 993, "smtp.mail.yahoo.com", 465, "yahoo")),
        (new[] { "icloud.com", "me.com", "mac.com" }, new Servers("imap.mail.me.com", 993, "smtp.mail.me.com", 587, "icloud")),
        (new[] { "yandex.com", "yandex.com.tr", "yandex.ru" }, new Servers("imap.yandex.com", 993, "smtp.yandex.com", 465, "yandex")),
        (new[] { "aol.com" }, new Servers("imap.aol.com", 993, "smtp.aol.com", 465, "aol")),
        (new[] { "zoho.com", "zohomail.com" }, new Servers("imap.zoho.com", 993, "smtp.zoho.com", 465, "zoho")),
        (new[] { "gmx.com", "gmx.net", "gmx.de" }, new Servers("imap.gmx.com", 993, "mail.gmx.com", 587)),
    };

    private static string Domain(string address)
        => address.Trim().Split('@').LastOrDefault()?.ToLowerInvariant() ?? "";

    /// <summary>Sağlayıcıya göre uygulama şifresi sayfası (olmayanlar için null).</summary>
    public static (string Name, string? Url) AppPasswordPage(string provider) => provider switch
    {
        "google" => ("Google", "https://myaccount.google.com/apppasswords"),
        "yahoo" => ("Yahoo", "https://login.yahoo.com/account/security/app-passwords"),
        "icloud" => ("iCloud", "https://account.apple.com/account/manage/section/security"),
        "yandex" => ("Yandex", "https://id.yandex.com/security/app-passwords"),
        "aol" => ("AOL", "https://login.aol.com/account/security/app-passwords"),
        "zoho" => ("Zoho", "https://accounts.zoho.com/home#security/app_password"),
        "microsoft" => ("Microsoft", null),
        _ => ("", null)
    };

    public static async Task<Servers?> DetectAsync(string address, CancellationToken ct)
    {
        var domain = Domain(address);
        if (domain.Length == 0) return null;

        foreach (var (domains, s) in Known)
            if (domains.Contains(domain)) return s;

        // özel/kurumsal alan: önce MX'e, üst alana bak
        var mx = await Task.Run(() => MxHost(domain), ct);
        // The suffix test is a plain EndsWith, so an MX host like "aspmx.l.google.com" selects the
        // Google settings even for a custom domain.
        if (mx != null)
        {
            // Google Workspace / Microsoft 365 kendi barındırdığı kutular için de doğru sunucu
            if (mx.EndsWith("google.com") || mx.EndsWith("googlemail.com")) return Google;
            // The with-expression copies the shared Microsoft record and changes only the SMTP
            // host, keeping port 587. The static instance itself is left unchanged.
            if (mx.EndsWith("outlook.com")) return Microsoft with { Smtp = "smtp.office365.com" };
        }

        // Second try example: if the MX host is "mx1.mailhost.net" and the domain lookup gave
        // null, ISPDB is queried for "mailhost.net". A single-label host skips this try.
        return await Ispdb(domain, ct)
               ?? (mx is { } host && host.Split('.') is { Length: >= 2 } p
                   ? await Ispdb(string.Join('.', p[^2..]), ct) : null);
    }

    /// <summary>Thunderbird otomatik yapılandırma veritabanı (mozilla'nın ISPDB'si).</summary>
    private static async Task<Servers?> Ispdb(string domain, CancellationToken ct)
    {
        try
        {
            // The linked source cancels on the caller's token or after six seconds, whichever
            // comes first. The resulting exception is caught below and becomes null.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(6));
            // WELVAVEL_ISPDB_URL replaces the ISPDB address (a local server in a test run).
            var ispdb = Environment.GetEnvironmentVariable("WELVAVEL_ISPDB_URL") is { Length: > 0 } url ? url : "https://autoconfig.thunderbird.net/v1.1/";
            // The escaped domain is appended directly, so an override URL must end with '/'.
            var xml = await AiCatalog.Http.GetStringAsync(ispdb + Uri.EscapeDataString(domain), cts.Token);

            var doc = XDocument.Parse(xml);
            // Prefers an IMAP server whose socketType is SSL. Otherwise it takes the first IMAP
            // server of any socket type.
            var imap = doc.Descendants("incomingServer")
                .FirstOrDefault(e => (string?)e.Attribute("type") == "imap" && (string?)e.Element("socketType") == "SSL")
                ?? doc.Descendants("incomingServer").FirstOrDefault(e => (string?)e.Attribute("type") == "imap");
            var smtp = doc.Descendants("outgoingServer").FirstOrDefault(e => (string?)e.Attribute("type") == "smtp");
            if (imap == null || smtp == null) return null;

            // Hostnames may contain the %EMAILDOMAIN% placeholder, which is filled with the
            // queried domain. A missing port falls back to 993 or 465, and a non-numeric port
            // throws and is caught as null.
            return new Servers(
                ((string?)imap.Element("hostname") ?? "").Replace("%EMAILDOMAIN%", domain),
                (int?)imap.Element("port") ?? 993,
                ((string?)smtp.Element("hostname") ?? "").Replace("%EMAILDOMAIN%", domain),
                (int?)smtp.Element("port") ?? 465);
        }
        catch { return null; }
    }

    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int DnsQuery(string name, ushort type, uint options, nint extra, out nint results, nint reserved);

    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
    private static extern void DnsRecordListFree(nint list, int freeType);

    /// <summary>
    /// Field order and sizes must match the native record header followed by its MX data, or
    /// PtrToStructure would read Exchange and Preference at the wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MxRecord
    {
        public nint Next;
        public nint Name;          // PWSTR
        public ushort Type;
        public ushort DataLength;
        public uint Flags;
        public uint Ttl;
        public uint Reserved;
        public nint Exchange;      // MX verisi: PWSTR
        public ushort Preference;
        public ushort Pad;
    }

    /// <summary>Alanın birincil (en düşük öncelik değerli) posta sunucusu — Windows'un kendi DNS'i ile.</summary>
    private static string? MxHost(string domain)
    {
        const int DNS_TYPE_MX = 15, DNS_FREE_RECORD_LIST = 1;
        // A nonzero status or an empty list means no MX answer. This return happens before the
        // try, so the list is freed only after a successful query.
        if (DnsQuery(domain, DNS_TYPE_MX, 0, 0, out var list, 0) != 0 || list == 0) return null;
        try
        {
            string? best = null;
            var bestPref = int.MaxValue;
            // Walks the native linked list through Next and skips records of other types. The
            // lowest Preference wins, and ties keep the first one seen: preferences 10 and 5 give
            // the host with 5.
            for (var p = list; p != 0;)
            {
                var rec = Marshal.PtrToStructure<MxRecord>(p);
                if (rec.Type == DNS_TYPE_MX && rec.Preference < bestPref)
                {
                    var host = Marshal.PtrToStringUni(rec.Exchange);
                    if (!string.IsNullOrEmpty(host)) { best = host.ToLowerInvariant().TrimEnd('.'); bestPref = rec.Preference; }
                }
                p = rec.Next;
            }
            return best;
        }
        catch { return null; }
        finally { DnsRecordListFree(list, DNS_FREE_RECORD_LIST); }
    }
}
