using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welvavel;

internal sealed class OllamaChatService
{
    
    private int generation;
    private CancellationTokenSource? cts;

    /// <summary>İstenenleri yarıda keser.</summary>
    public void Cancel()
    {
        // Bumping the generation first lets any in-flight AskAsync or StreamAsync notice it is
        // stale at its next check and return without emitting, even if the token cancel has not
        // reached it yet.
        generation++;
        try { cts?.Cancel(); } catch { }
    }

    /// <summary>"Arıyor…" yazarken çalışan internet araması — yoksa düz soru sorulur.</summary>
    public Func<string, Task<(string Results, List<string> Sources)>>? Search { get; set; }

    /// <summary>
    /// Streams a chat completion through Ollama and reports progress &amp; deltas via the
    /// supplied callback, mirroring <c>ChatService.AskAsync</c>.
    /// </summary>
    public async Task AskAsync(
        string model, string question, string context,
        List<(string Role, string Text)> previous,
        Action<string, object?> emit, IReadOnlyList<string>? images = null)
    {
        Cancel();
        // Each call owns the generation number it takes here; every later emit is guarded by
        // comparing against it, so an older request that wakes late stays silent.
        int my = ++generation;
        cts = new CancellationTokenSource(TimeSpan.FromMinutes(6));
        var token = cts.Token;
        var started = DateTime.UtcNow;
        var text = new StringBuilder();
        var sources = new List<string>();
        Log.Write("ollama", $"soru gönderildi ({model}, {question.Length} karakter)");

        bool busy = false;
        try
        {
            // Runtime isn't up → explain it, don't crash on a connection error.
            if (!await Ollama.StartAsync())
                throw new InvalidOperationException(L.T(
                    "Ollama çalışmıyor. Ayarlar → Yapay zekâ → Ollama'dan kurabilirsin.",
                    "Ollama isn't running. You can set it up in Settings → AI → Ollama."));

            // The name the server knows this model by — not always the one in the settings.
            string run = await Ollama.RunModelAsync(model, images is { Count: > 0 });
            Interlocked.Increment(ref Ollama.Busy); busy = true; // held only while an answer is in flight

            var messages = new List<object>
            {
                new { role = "system", content = Persona.Prompt("ollama") },
            };
            // Only the last 20 earlier turns go out, bounding the prompt for long conversations.
            foreach (var (role, t) in previous.TakeLast(20))
                messages.Add(new { role, content = t });

            // A question needing a live answer — a price, a fixture, a release date —
            // goes out for real before the model is committed to an answer. Small models
            // are poor at deciding to ask for themselves in time. Skipped for pictures
            // (the model answers from those) and when there's no search to run.
            bool searchedFirst = false;
            if (Search is not null && (images is null or { Count: 0 }) && NeedsWeb.IsMatch(question))
            {
                emit("tool", "WebSearch");
                Log.Write("ollama", "internette aranıyor (soru güncel bilgi istiyor)");
                (string Results, List<string> Sources) found;
                try { found = await Search(question); }
                catch (Exception ex) { Log.Write("ollama", "arama olmadı: " + ex.Message); found = ("", new List<string>()); }
                // The search can outlast a newer question; if one arrived meanwhile, this request
                // drops out before touching shared state or emitting.
                if (my != generation) return;
                if (found.Results.Length > 0)
                {
                    sources = found.Sources;
                    searchedFirst = true;
                    context += "\n[İnternet arama sonuçları — cevabını bunlara dayandır, sonuçlarda olmayanı uydurma, [[ara|…]] yazma]\n" + found.Results;
                }
            }

            if (images is not { Count: > 0 })
                messages.Add(new { role = "user", content = context + "\n\n" + question });
            else
            {
                var data = new List<string>();
                // Images are read as raw bytes and sent base64-encoded in the message's images
                // field; a missing file fails the whole request through the generic error path.
                foreach (var p in images) data.Add(Convert.ToBase64String(await File.ReadAllBytesAsync(p, token)));
                messages.Add(new { role = "user", content = context + "\n\n" + question, images = data });
            }

            // Arama «Arıyor…»da sessizce yürüyor; cevabın içindeki [[ara|…]] bunun kullanıcıya
            // çakılmasını engelliyor. İlk tur yalnız şunu der ya da direkt cevap verir; ikincisi
            // arayınca elindeki sonuçlarla son cevabı üretir (sürekli arayazlama olmaz).
            int round = 0;
            while (true)
            {
                text.Clear();
                // Only the first round of a question that was not searched up front can open with
                // a search tag; later rounds are told not to write one, so their text streams
                // straight through.
                bool hide = round == 0 && !searchedFirst; // arama adı vermeyecekse etiketi göstermeyelim
                bool ok;
                try
                {
                    ok = await StreamAsync(run, model, messages, text, emit, my, hide, token);
                }
                catch (Ollama.GpuException e) when (text.Length == 0)
                {
                    // The GPU wedged on this model — no tokens yet, so a silent switch to
                    // system RAM is safe and the reply stays in the same window.
                    if (!await Ollama.UseCpuAsync(e.Detail)) throw;
                    try
                    {
                        ok = await StreamAsync(run, model, messages, text, emit, my, hide, token);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A model that doesn't fit in RAM either — don't leave the whole
                        // machine on the CPU path for the rest of the session.
                        Ollama.UndoCpu();
                        throw;
                    }
                }
                if (!ok) return;
                var tag = SearchTag.Match(text.ToString());
                var page = SearchPage.Match(text.ToString());
                // At most one model-requested search per question: a second round, a pre-search,
                // no search hook, or no tag or search-page link ends the loop and the current text
                // is the answer.
                if (round > 0 || searchedFirst || Search is null || (!tag.Success && !page.Success)) break;

                // A search-engine link carries the query as q=, e.g. "q=euro+kuru" becomes "euro
                // kuru" after the plus signs turn into spaces and it is unescaped.
                string query = tag.Success ? tag.Groups[1].Value.Trim()
                    : Uri.UnescapeDataString(page.Groups[1].Value.Replace('+', ' ')).Trim();
                emit("tool", "WebSearch");
                Log.Write("ollama", $"internette aranıyor ({query.Length} karakter)");
                (string Results, List<string> Sources) found;
                try { found = await Search(query); }
                catch (Exception ex) { Log.Write("ollama", "arama olmadı: " + ex.Message); found = ("", new List<string>()); }
                if (my != generation) return;
                sources = found.Sources;
                // The model's tagged reply is kept as its own turn so the follow-up user message
                // with results reads as an answer to it.
                messages.Add(new { role = "assistant", content = text.ToString().Trim() });
                messages.Add(new
                {
                    role = "user",
                    content = found.Results.Length > 0
                        ? $"[İnternet arama sonuçları: \"{query}\"]\n{found.Results}\n\nBu sonuçlara dayanarak ilk soruma kısa cevap ver; kaynak adını kısaca anabilirsin. [[ara|…]] yazma. Sonuçlarda cevap yoksa bulamadığını söyle."
                        : "Arama sonuç vermedi. Bildiğin kadarıyla kısa cevap ver ve güncel olmayabileceğini söyle; [[ara|…]] yazma.",
                });
                round++;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel from a newer request also surfaces here; only the request that is still
            // current reports it, as the six-minute timeout.
            if (my != generation) return;
            emit("error", new { code = "timeout", message = L.T("Cevap çok uzun sürdü, yarıda kestim.", "The answer took too long, so I stopped it.") });
            return;
        }
        catch (Exception ex)
        {
            if (my != generation) return;
            Log.Write("ollama", "hata: " + ex.Message);
            emit("error", new
            {
                code = ex is Ollama.RepairException ? "repair" : "failed",
                message = ex is HttpRequestException
                    ? L.T("Ollama'ya ulaşılamadı. Welvavel'i yeniden başlatmayı dene.", "Couldn't reach Ollama. Try restarting Welvavel.")
                    : ex.Message,
            });
            return;
        }
        finally
        {
            // Busy is counted only after RunModelAsync succeeded, so the flag keeps early failures
            // from decrementing a count they never raised.
            if (busy) Interlocked.Decrement(ref Ollama.Busy);
        }

        if (my != generation) return;
        // Both marker kinds are stripped from the final text, since the streamed deltas may still
        // contain a tag that appeared mid-answer rather than at the start.
        string final = SearchPage.Replace(SearchTag.Replace(text.ToString(), ""), "").Trim();
        // Çekilmiş sayfa içindeki işaretleme de cevaba sızmasın.
        if (sources.Count > 0) final = Regex.Replace(final, @"\[\[web\|[^\]\n]*\]\]", "").Trim();
        Log.Write("ollama", $"cevap geldi ({(DateTime.UtcNow - started).TotalSeconds:0.0} sn, {final.Length} karakter{(sources.Count > 0 ? ", internetten" : "")})");
        // At most three sources are shown alongside the answer.
        if (sources.Count > 0) emit("sources", sources.Take(3).ToList());
        emit("done", final);
    }

    private static readonly Regex SearchTag = new(@"\[\[ara\|([^\]\n]+)\]\]", RegexOptions.IgnoreCase);
    private static readonly Regex SearchPage = new(@"\[\[web\|https?://(?:www\.)?(?:google\.[a-z.]+/search|bing\.com/search|duckduckgo\.com/)[^\]\n]*?[?&]q=([^&\]\n]+)[^\]\n]*\]\]", RegexOptions.IgnoreCase);
    private static readonly Regex NeedsWeb = new(@"\b(fiyat\w*|kaç (para|lira|tl|dolar|euro|yen)|döviz|kur(u|lar)?\b|borsa|hisse|bitcoin|kripto|altın(ın)? (fiyat|gram)|haber\w*|son dakika|maç(ın)? (sonucu|skoru)|skor\w*|kim kazandı|çıkış tarihi|ne zaman çıkacak|çıktı mı|güncel|en son|yeni çıkan|vizyondaki|price\w*|how much|exchange rate|stock|news|latest|score|who won|release date|20[2-3][0-9])\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Bir model turunu okur; token'ları <c>delta</c> olarak yayar. <paramref name="hideSearch"/>
    /// açıkken ilk token'lar tutulur — cevap [[ara|…]] ile başlıyorsa içi gösterilmez.
    /// </summary>
    private async Task<bool> StreamAsync(
        string run, string model, List<object> messages, StringBuilder text,
        Action<string, object?> emit, int my, bool hideSearch, CancellationToken token)
    {
        var body = new Dictionary<string, object?>
        {
            ["model"] = run,
            ["stream"] = true,
            ["messages"] = messages,
            ["options"] = await Ollama.OptionsAsync(run),
            // Between questions the dialog just says Ready, so there's nothing worth
            // holding VRAM for.
            ["keep_alive"] = "2m",
        };
        // Thinking tokens would land where the user expects an answer. A model that
        // doesn't do thinking rejects the flag, so it only goes out for ones that do.
        if (Ollama.Thinks(model)) body["think"] = false;

        using var req = new HttpRequestMessage(HttpMethod.Post, Ollama.Host_ + "/api/chat")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
        };
        using var res = await Ollama.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token);
        if (!res.IsSuccessStatusCode)
        {
            string body2 = await res.Content.ReadAsStringAsync(token);
            // An empty error body is parsed as "{}" so the lookup yields an empty message rather
            // than a JSON exception.
            string msg = Json.Str(JsonDocument.Parse(body2.Length > 0 ? body2 : "{}").RootElement, "error");
            // A 404 is reported as an uninstalled model with a pointer to settings; other statuses
            // go through Ollama.Fail.
            throw res.StatusCode == System.Net.HttpStatusCode.NotFound
                ? new InvalidOperationException(L.T(Ollama.Label(model) + " modeli kurulu değil. Ayarlar → Yapay zekâ → Ollama'dan indirebilirsin.", "The " + Ollama.Label(model) + " model isn't installed. You can download it in Settings → AI → Ollama."))
                : Ollama.Fail(msg);
        }
        Ollama.Calm();

        using var stream = await res.Content.ReadAsStreamAsync(token);
        using var reader = new StreamReader(stream);

        bool held = hideSearch;   // ilk token'ları toplayıp etiket mi diye bakıyoruz
        bool hidden = false;
        while (true)
        {
            string? line = await reader.ReadLineAsync(token);
            if (line is null) break;
            // Checked after each line, so a superseded request stops reading mid-stream and
            // returns false without emitting more deltas.
            if (my != generation) return false;
            if (line.Length == 0) continue;

            var root = JsonDocument.Parse(line).RootElement;
            string err = Json.Str(root, "error");
            if (!string.IsNullOrEmpty(err)) throw Ollama.Fail(err);

            string delta = Json.Str(Json.Obj(root, "message"), "content");
            if (delta.Length > 0)
            {
                text.Append(delta);
                if (held)
                {
                    string head = text.ToString().TrimStart();
                    // The head is judged once it has six trimmed characters, enough to tell
                    // "[[ara|" from ordinary text, or when the model finishes sooner; until then
                    // deltas are buffered so a search tag never flashes on screen.
                    if (head.Length >= 6 || Json.Obj(root, "done").ValueKind == JsonValueKind.True)
                    {
                        held = false;
                        hidden = head.StartsWith("[[ara", StringComparison.OrdinalIgnoreCase);
                        if (!hidden) emit("delta", text.ToString());
                    }
                }
                else if (!hidden) emit("delta", delta);
            }
            if (Json.Obj(root, "done").ValueKind == JsonValueKind.True) break;
        }
        // A short reply inside the held window that isn't a tag still has to be shown.
        if (held && !hidden && text.Length > 0 &&
            !text.ToString().TrimStart().StartsWith("[[ara", StringComparison.OrdinalIgnoreCase))
            emit("delta", text.ToString());
        // False tells the caller this request was superseded and must not emit done.
        return my == generation;
    }
}
