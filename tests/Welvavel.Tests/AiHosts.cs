using System.Collections.Concurrent;
using Welvavel.Stubs;

// SettingsStore, Paths and the services are static: test classes that change them must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The AI tests share one data folder, the stand-in servers (Ollama on 127.0.0.1:11434, the OpenAI
/// and Gemini APIs on 127.0.0.1:11435) and the stand-in agents (claude, gemini, codex) on PATH.
/// </summary>
public sealed class AiHosts : IDisposable
{
    public readonly OllamaStandIn Ollama;
    public readonly CloudApiStandIn Api;
    public readonly string Agents = Stub(Path.Combine("stubs", "AgentStandIn", "bin", "Debug", "net48"));

    /// <summary>A stand-in's build folder, found above the test's own.</summary>
    static string Stub(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, relative))) return Path.Combine(dir.FullName, relative);
        throw new DirectoryNotFoundException(relative);
    }

    public AiHosts()
    {
        if (Environment.GetEnvironmentVariable("WELVAVEL_DATA_DIR") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("WELVAVEL_DATA_DIR", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-ai-" + Guid.NewGuid().ToString("N"))).FullName);
        Environment.SetEnvironmentVariable("WELVAVEL_OPENAI_URL", "http://127.0.0.1:11435");
        Environment.SetEnvironmentVariable("WELVAVEL_GEMINI_URL", "http://127.0.0.1:11435");
        Environment.SetEnvironmentVariable("WELVAVEL_SEARCH_URL", "http://127.0.0.1:11435/html/");
        Environment.SetEnvironmentVariable("PATH", Agents + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        SettingsStore.Update(s => s.Language = "en");
        Ollama = new OllamaStandIn(11434, "gemma3:4b");
        Api = new CloudApiStandIn(11435);
    }

    /// <summary>Collects what a chat service emits, and finishes on "done" or "error".</summary>
    public sealed class Events
    {
        public readonly ConcurrentQueue<(string Kind, object? Data)> All = new();
        public void Emit(string kind, object? data) => All.Enqueue((kind, data));
        public string Deltas => string.Concat(All.Where(e => e.Kind == "delta").Select(e => (string)e.Data!));
        public object? Last(string kind) => All.LastOrDefault(e => e.Kind == kind).Data;
        public string Error => Last("error") is { } e ? System.Text.Json.JsonSerializer.Serialize(e, Relaxed) : "";
        static readonly System.Text.Json.JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    }

    public void Dispose() { Ollama.Dispose(); Api.Dispose(); }
}

[CollectionDefinition("ai")]
public class AiCollection : ICollectionFixture<AiHosts> { }
