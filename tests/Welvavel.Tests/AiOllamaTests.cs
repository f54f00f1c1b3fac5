/// <summary>Ollama's model list, pull and delete through the stand-in server.</summary>
[Collection("ai")]
public class AiOllamaTests
{
    [Fact]
    public async Task ModelsArePulledListedAndDeleted()
    {
        Assert.True(await Ollama.StartAsync());
        Assert.True(Ollama.Running);
        Assert.Contains(Ollama.Models, m => m.name == "gemma3:4b");

        var progress = new List<string>();
        await Ollama.PullAsync("llama3.2:3b", progress.Add, CancellationToken.None);
        Assert.Contains(Ollama.Models, m => m.name == "llama3.2:3b" && m.size > 0);
        Assert.Contains(progress, p => p.Contains("100%"));

        await Ollama.DeleteAsync("llama3.2:3b");
        Assert.DoesNotContain(Ollama.Models, m => m.name == "llama3.2:3b");
        // A model that is already gone still counts as deleted.
        await Ollama.DeleteAsync("llama3.2:3b");
    }

    [Fact]
    public async Task AFailedPullSaysWhy()
    {
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Ollama.PullAsync("nosuch:yok", _ => { }, CancellationToken.None));
        Assert.Contains("file does not exist", e.Message);
        Assert.DoesNotContain(Ollama.Models, m => m.name == "nosuch:yok");
    }

    [Fact]
    public async Task QuickAnswersOnlyForAnInstalledModel()
    {
        Assert.Equal("Yankı: translate this", await Ollama.QuickAsync("gemma3:4b", "translate this"));
        Assert.Null(await Ollama.QuickAsync("gemma3", "translate this"));
    }
}
