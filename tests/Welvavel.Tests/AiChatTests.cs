using System.Text.Json;

/// <summary>A question through each provider's chat service reaches its stand-in and streams back.</summary>
[Collection("ai")]
public class AiChatTests(AiHosts hosts)
{
    const string Question = "What is the capital?\nTell me about Ankara";
    const string Echo = "Yankı: Tell me about Ankara";

    [Fact]
    public async Task ClaudeStreamsFromTheAgentAndKeepsTheSession()
    {
        SettingsStore.Update(s => s.ClaudePath = Path.Combine(hosts.Agents, "claude.exe"));
        Directory.CreateDirectory(Paths.Of("claude"));
        File.WriteAllText(Path.Combine(Paths.Of("claude"), ".standin-login"), "");
        var claude = new ClaudeService { KeepWarm = false };
        var ev = new AiHosts.Events();
        await claude.AskAsync(Question, "[Bağlam] test", null, "", ev.Emit);
        Assert.Equal(Echo, ev.Deltas);
        Assert.Equal(Echo, ev.Last("done"));
        Assert.Equal("claude-sonnet-standin", ev.Last("model"));
        Assert.True(SettingsStore.Current.ClaudeOk);

        // A session the agent doesn't know is retried once as a new chat.
        var again = new AiHosts.Events();
        await claude.AskAsync(Question, "", "no-such-session", "", again.Emit);
        Assert.Equal(Echo, again.Last("done"));
        Assert.NotEqual("no-such-session", again.Last("session"));
    }

    [Fact]
    public async Task ClaudeSignedOutReportsLogin()
    {
        SettingsStore.Update(s => s.ClaudePath = Path.Combine(hosts.Agents, "claude.exe"));
        var dir = Paths.Of("claude");
        Directory.CreateDirectory(dir);
        await ClaudeService.LogoutAsync();
        Assert.False(await ClaudeService.LoggedInAsync());
        var ev = new AiHosts.Events();
        await new ClaudeService { KeepWarm = false }.AskAsync(Question, "", null, "", ev.Emit);
        Assert.Contains("\"reason\":\"login\"", ev.Error);
        Assert.False(SettingsStore.Current.ClaudeOk);
        File.WriteAllText(Path.Combine(dir, ".standin-login"), "");
        Assert.True(await ClaudeService.LoggedInAsync());
    }

    [Fact]
    public async Task OllamaStreamsWithTheLocalPersona()
    {
        var ev = new AiHosts.Events();
        await new OllamaChatService().AskAsync("gemma3:4b", Question, "", new(), ev.Emit);
        Assert.Equal(Echo, ev.Deltas);
        Assert.Equal(Echo, ev.Last("done"));
        var sent = JsonDocument.Parse(hosts.Ollama.Chats.Last()).RootElement;
        Assert.Equal(Persona.Prompt("ollama"), sent.GetProperty("messages")[0].GetProperty("content").GetString());
    }

    [Fact]
    public async Task OllamaSearchesTheWebFirstWhenTheQuestionNeedsIt()
    {
        // As WelvavelContext.WireSearch joins them; the dock's hidden page is only the fallback.
        var ollama = new OllamaChatService { Search = q => WebSearch.SearchAsync(null!, q) };
        var ev = new AiHosts.Events();
        await ollama.AskAsync("gemma3:4b", "euro kuru kaç lira", "", new(), ev.Emit);
        Assert.Equal("WebSearch", ev.Last("tool"));
        var sources = Assert.IsType<List<string>>(ev.Last("sources"));
        Assert.Equal(["https://example.org/1/euro-kuru-ka%C3%A7-lira", "https://example.org/2/euro-kuru-ka%C3%A7-lira", "https://example.org/3/euro-kuru-ka%C3%A7-lira"], sources);
        var sent = JsonDocument.Parse(hosts.Ollama.Chats.Last()).RootElement.GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString();
        Assert.Contains("1. euro kuru kaç lira & 1 — Sonuç 1: euro (example.org)", sent);
        Assert.Equal("Yankı: euro kuru kaç lira", ev.Last("done"));
    }

    [Fact]
    public async Task OllamaMissingModelTellsWhereToGetIt()
    {
        var ev = new AiHosts.Events();
        await new OllamaChatService().AskAsync("nosuch:1b", Question, "", new(), ev.Emit);
        Assert.Null(ev.Last("done"));
        Assert.Contains("isn't installed", ev.Error);
    }

    [Fact]
    public async Task GeminiApiStreamsAndSendsTheHistoryAsTurns()
    {
        var ev = new AiHosts.Events();
        await new ApiChatService().AskAsync("gemini", "gemini-2.5-flash", "AIza-test", Question, "", [("Hi", "Hello!")], ev.Emit);
        Assert.Equal(Echo, ev.Deltas);
        Assert.Equal(Echo, ev.Last("done"));
        Assert.Equal("GoogleSearch", ev.Last("tool"));
        var body = JsonDocument.Parse(hosts.Api.Requests.Last(r => r.Contains("gemini-2.5-flash")).Split([' '], 2)[1]).RootElement;
        var turns = body.GetProperty("contents").EnumerateArray().Select(c => c.GetProperty("role").GetString() + ":" + c.GetProperty("parts")[0].GetProperty("text").GetString()).ToList();
        Assert.Equal(["user:Hi", "model:Hello!"], turns.Take(2));
    }

    [Fact]
    public async Task OpenAiRetriesWithoutReasoningWhenTheModelRejectsIt()
    {
        var before = hosts.Api.Requests.Count;
        var ev = new AiHosts.Events();
        await new ApiChatService().AskAsync("openai", "gpt-5-chat-latest", "sk-test", Question, "", [("Hi", "Hello!")], ev.Emit);
        Assert.Equal(Echo, ev.Last("done"));
        Assert.Equal(Echo, ev.Deltas);
        var sent = hosts.Api.Requests.Skip(before).Where(r => r.Contains("gpt-5-chat-latest")).ToList();
        Assert.Equal(2, sent.Count);
        Assert.Contains("reasoning_effort", sent[0]);
        Assert.DoesNotContain("reasoning_effort", sent[1]);
        Assert.Contains("\"role\":\"assistant\",\"content\":\"Hello!\"", sent[1]);
    }

    [Fact]
    public async Task OpenAiOneShotAndImage()
    {
        var pieces = new List<string>();
        ChatMsg? done = null;
        await OpenAiApi.SendAsync("sk-test", "gpt-4.1-mini", [], Question, "", m => done = m, pieces.Add, []);
        Assert.Equal(Echo, string.Concat(pieces));
        Assert.Equal(new ChatMsg("assistant", Echo), done);

        var output = new System.Text.StringBuilder();
        await OpenAiApi.MediaAsync("sk-test", "image", "a red kite", [], output);
        using var image = System.Drawing.Image.FromFile(output.ToString());
        Assert.Equal(32, image.Width);
    }

    [Fact]
    public async Task GeminiAndCodexAgentsStream()
    {
        foreach (var provider in new[] { "gemini", "openai" })
        {
            var ev = new AiHosts.Events();
            await new CliChatService().AskAsync(provider, provider == "gemini" ? "auto" : "default", Question, "", [("Hi", "Hello!")], ev.Emit);
            Assert.True(ev.Last("done") is Echo, provider + ": " + ev.Error);
            Assert.Equal(Echo, ev.Deltas);
        }
        Assert.Equal(Echo, await AgentTools.CodexAsync([], Question, "", "default"));
    }
}
