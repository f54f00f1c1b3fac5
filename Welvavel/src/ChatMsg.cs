namespace Welvavel;

/// <summary>Bir sohbet mesajı: rolü ("user" ya da "assistant") ve metni.</summary>
internal sealed record ChatMsg(string Role, string Text);
