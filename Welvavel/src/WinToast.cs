namespace Welvavel;

/// <summary>Başka bir uygulamanın Windows bildirimi: gönderen uygulamanın adı ve kimliği (AUMID), başlığı ve metni.</summary>
internal sealed record WinToast(string App, string Aumid, string Title, string Body);
