/// <summary>The system prompt each provider gets, by its shape and by the settings it reads.</summary>
[Collection("ai")]
public class AiPersonaTests(AiHosts hosts)
{
    [Fact]
    public void EachProviderGetsItsOwnShape()
    {
        SettingsStore.Update(s => { s.ClaudeStyle = "chat"; s.AllowActions = true; s.AllowCommands = true; });
        var local = Persona.Prompt("ollama");
        Assert.Contains("[[ara|kısa arama sorgusu]]", local);
        Assert.DoesNotContain("[[komut|", local);

        var natural = Persona.Prompt("claude");
        Assert.Contains("claude.ai'deki gibi", natural);
        Assert.DoesNotContain("Kimliğin:", natural);

        SettingsStore.Update(s => s.ClaudeStyle = "code");
        Assert.Contains("Kimliğin:", Persona.Prompt("claude"));
        Assert.Contains("(WebSearch, WebFetch)", Persona.Prompt("claude"));
        Assert.Contains("Google araması", Persona.Prompt("gemini"));
        Assert.Contains("İnternete erişimin yok", Persona.Prompt("openai"));
        Assert.Contains("[[komut|", Persona.Prompt("openai"));
        SettingsStore.Update(s => s.ClaudeStyle = "chat");
    }

    [Fact]
    public void ActionsAndCommandsFollowTheSettings()
    {
        SettingsStore.Update(s => { s.AllowActions = true; s.AllowCommands = false; });
        Assert.DoesNotContain("[[komut|", Persona.Prompt("gemini"));
        Assert.Contains("[[ac|uygulama adı]]", Persona.Prompt("gemini"));

        SettingsStore.Update(s => s.AllowActions = false);
        Assert.DoesNotContain("[[ac|", Persona.Prompt("gemini"));
        Assert.Contains("iznin kapalı", Persona.Prompt("gemini"));
        Assert.DoesNotContain("[[ac|", Persona.Prompt("ollama"));
        SettingsStore.Update(s => { s.AllowActions = true; s.AllowCommands = true; });
    }

    [Fact]
    public void TheFreePlanHasNoHandoffAndTheDefaultTone()
    {
        SettingsStore.Update(s => s.Personality = "kanka");
        var prompt = Persona.Prompt("openai");
        Assert.DoesNotContain("[[devam]]", prompt);
        Assert.DoesNotContain("Konuşma tarzın: KANKA", prompt);
    }
}
