namespace Welvavel;

// Yerel modelle tek soru; Ollama'ya bağlı olduğu için ayrı parça (ollama.cs derlenince gelir).
static partial class AgentTools
{
    public static Task<string> OllamaAsync(string question, string context, string model) =>
        Collect(emit => new OllamaChatService().AskAsync(model, question, context, new(), emit));
}
