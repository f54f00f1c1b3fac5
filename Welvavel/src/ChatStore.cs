using System.Text.Json;

namespace Welvavel;

/// <summary>
/// Kayıtlı sohbetler (sohbetler.json; bulutta "chats" kategorisi). Dosyadaki her mesaj bir rol ve metin
/// taşır; kullanıcının yazdıkları "user" rolündedir.
/// </summary>
static class ChatStore
{
    static string File => Paths.Of("sohbetler.json");

    /// <summary>Kayıtlı sohbetlerdeki kullanıcı mesajlarının sayısı (başarımlar için); dosya yoksa 0.</summary>
    public static long UserMessages()
    {
        if (!System.IO.File.Exists(File)) return 0;
        using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(File));
        return Count(doc.RootElement);
    }

    // Sohbetlerin biçimi sürümle değişebildiği için mesajlar ağacın her yerinde aranır.
    static long Count(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => (Json.Str(e, "role") == "user" ? 1 : 0) + e.EnumerateObject().Sum(p => Count(p.Value)),
        JsonValueKind.Array => e.EnumerateArray().Sum(Count),
        _ => 0,
    };
}
