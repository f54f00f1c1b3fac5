using System;

namespace Welvavel;

/// <summary>Posta hesabı: hangi alanın hangi sunucu, kullanıcı adı nedir. Şifreler DPAPI ile şifreli.</summary>
internal sealed class MailAccount
{
    /// <summary>
    /// The first 10 hex characters of a dash-less GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Address { get; set; } = "";     // alan (anahtar)
    public string Name { get; set; } = "";        // görünen ad (göndereninki)
    public string Kind { get; set; } = "imap";    // imap | exchange
    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; } = 993;
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 465;
    public bool Notify { get; set; } = true;
    /// <summary>
    /// Null means no password is stored for the account.
    /// </summary>
    public string? Secret { get; set; }           // DPAPI ile korunan şifre
}
