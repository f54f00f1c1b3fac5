/// <summary>The system prompt each provider gets, by its shape and by the settings it reads.</summary>
[Collection("ai")]
public class AiPersonaTests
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
    public void ThePaidPlanBringsTheChosenToneAndTheHandoff()
    {
        SettingsStore.Update(s => s.Personality = "kanka");
        var free = Persona.Prompt("openai");
        Assert.DoesNotContain("[[devam]]", free);
        Assert.DoesNotContain("Konuşma tarzın: KANKA", free);
        Assert.Contains("Konuşma tarzın: STANDART", free);

        // A paid plan only through the account stand-in, set by this test.
        var pc = Welvavel.Tests.CloudDevice.Open("persona@example.test", """{"personality":"kanka","claudeStyle":"chat","language":"en"}""");
        Welvavel.Tests.CloudDevice.Server.SetPlan(Welvavel.Tests.CloudDevice.Server.SignIn("persona@example.test").Uid, "yearly");
        Assert.True(pc.PremiumAfterRefresh());
        var paid = pc.Prompt("openai");
        Assert.Contains("Konuşma tarzın: KANKA", paid);
        Assert.Contains("[[devam]]", paid);
        Assert.Contains("\"Continue in ChatGPT\"", paid);
        Assert.Contains("\"Continue in Gemini\"", pc.Prompt("gemini"));
        // Claude's own voice never gets the handoff, nor the local model.
        Assert.DoesNotContain("[[devam]]", pc.Prompt("claude"));
        Assert.DoesNotContain("[[devam]]", pc.Prompt("ollama"));
        Assert.Contains("Konuşma tarzın: KANKA", pc.Prompt("ollama"));
    }
}
