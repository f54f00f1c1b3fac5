namespace Welvavel;

/// <summary>
/// Gemini API'ye kullanıcının anahtarıyla tek soru (sohbete kaydolmaz). İstek ve akış ApiChatService'in
/// kendisidir: düşünme/arama ayarını reddeden modelde aynı geri çekilmeler geçerlidir.
/// </summary>
static class GeminiApi
{
    public static Task SendAsync(string key, string model, List<ChatMsg> history, string question, string context,
        Action<ChatMsg> done, Action<string> delta, List<(string Mime, string Data)> images, CancellationToken ct = default) =>
        new ApiChatService().SendAsync("gemini", model, key, question, context, history, images, done, delta, ct);
}
