// Stand-in (plain): a local server that takes the place of Ollama (127.0.0.1:11434) and of the
// OpenAI and Gemini HTTP APIs for runs and tests on this machine. It holds no model: every answer
// is computed from the request (the last user message, echoed back word by word).
//   mono AiStandIn.exe                      → Ollama on 127.0.0.1:11434, the APIs on 127.0.0.1:11435
//   mono AiStandIn.exe <ollamaPort> <apiPort> [model …]
//   ollama.exe serve                        → Ollama alone on 127.0.0.1:11434, as `ollama serve` runs
//                                             it (the build's copy named ollama.exe, see the .csproj)
// A run then sets WELVAVEL_OPENAI_URL and WELVAVEL_GEMINI_URL to http://127.0.0.1:<apiPort>.
namespace Welvavel.Stubs;

static class Program
{
    static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "serve")
        {
            using var served = new OllamaStandIn(11434, "gemma3:4b");
            Console.WriteLine("ollama http://127.0.0.1:11434");
            Thread.Sleep(Timeout.Infinite);
        }
        int ollamaPort = args.Length > 0 ? int.Parse(args[0]) : 11434;
        int apiPort = args.Length > 1 ? int.Parse(args[1]) : 11435;
        var models = args.Length > 2 ? args.Skip(2).ToArray() : ["gemma3:4b"];
        using var ollama = new OllamaStandIn(ollamaPort, models);
        using var api = new CloudApiStandIn(apiPort);
        Console.WriteLine($"ollama http://127.0.0.1:{ollamaPort}  api http://127.0.0.1:{apiPort}");
        Thread.Sleep(Timeout.Infinite);
    }
}
