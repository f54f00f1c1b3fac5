// Stand-in for the cloud services Welvavel calls by fixed addresses, served on this machine (loopback only):
//  - Google Cloud Firestore's REST API v1 (Firestore.cs): a small working replacement for the calls the code
//    makes (get, patch with updateMask, batchGet, commit with currentDocument preconditions, list), keeping the
//    documents in memory for as long as the server runs.
//  - Firebase Authentication (SignIn.cs): the sign-in service is not rebuilt. A plain stand-in signs in local
//    test users and issues their tokens; the account backend's entitlement in the token is always "none".
//  - Google's and Microsoft's OAuth sign-in for mail (OAuth.cs): a plain stand-in that signs in the local test
//    account named by the sign-in's login_hint and issues its tokens.
//  - The Apps Script endpoints (Script.cs): a plain stand-in that keeps the bug reports it accepts and answers
//    the invite-code actions from its own records; it grants nothing.
// The program is pointed here by WELVAVEL_FIRESTORE_URL, WELVAVEL_AUTH_URL, WELVAVEL_REPORT_URL,
// WELVAVEL_SCRIPT_URL and WELVAVEL_OAUTH_URL (README). Run alone: Welvavel.Stubs.Cloud.exe [--port N] [--user EMAIL --data DIR].
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Welvavel.Stubs;

public sealed partial class CloudServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly object gate = new();

    /// <summary>Sunucunun kök adresi, ör. http://127.0.0.1:8790/</summary>
    public string Url { get; }

    public CloudServer(int port = 0)
    {
        if (port == 0) port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(Loop);
    }

    static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Serve(c));
        }
    }

    sealed class Reply(int status, JsonNode? body)
    {
        public int Status => status;
        public JsonNode? Body => body;
        public string? Location { get; set; }
    }

    static Reply Error(int status, string code, string message) =>
        new(status, new JsonObject { ["error"] = new JsonObject { ["code"] = status, ["message"] = message, ["status"] = code } });

    void Serve(HttpListenerContext c)
    {
        Reply r;
        try
        {
            var path = Uri.UnescapeDataString(c.Request.Url!.AbsolutePath).TrimStart('/');
            using var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8);
            var body = reader.ReadToEnd();
            var query = Query(c.Request.Url.Query);
            var method = c.Request.HttpMethod;
            lock (gate)
                r = path.StartsWith("v1/projects/") ? Firestore(method, path.Substring("v1/".Length), query, body, c.Request.Headers["Authorization"])
                    : path == "v1/token" ? Refresh(Form(body))
                    : path == "v1/accounts:signInWithPassword" ? SignInReply(JsonNode.Parse(body) as JsonObject)
                    : path.StartsWith("macros/") && method == "POST" ? Script(path, JsonNode.Parse(body) as JsonObject)
                    : IsAuthorize(path) ? Authorize(query)
                    : IsToken(path) && method == "POST" ? OAuthToken(path, Form(body))
                    : Error(404, "NOT_FOUND", "unknown path " + path);
        }
        catch (Exception e) { r = Error(400, "INVALID_ARGUMENT", e.Message); }
        try
        {
            var bytes = Encoding.UTF8.GetBytes(r.Body?.ToJsonString() ?? "{}");
            c.Response.StatusCode = r.Status;
            if (r.Location != null) c.Response.RedirectLocation = r.Location;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
        catch { }
    }

    /// <summary>Sorgu dizesi; aynı ad birden çok kez gelebilir (updateMask.fieldPaths).</summary>
    static ILookup<string, string> Query(string q) => q.TrimStart('?').Split(['&'], StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split(['='], 2)).ToLookup(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");

    static Dictionary<string, string> Form(string body) => Query(body).ToDictionary(g => g.Key, g => g.First());

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch { }
    }

    public static int Main(string[] args)
    {
        int port = 8790;
        string? user = null, data = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--user": user = args[i + 1]; break;
                case "--data": data = args[i + 1]; break;
            }
        using var server = new CloudServer(port);
        Console.WriteLine("cloud stand-in on " + server.Url);
        if (user != null && data != null)
        {
            // Bir çalıştırma isterse yerel bir deneme kullanıcısı açılır ve hesabı veri klasörünün
            // settings.json'una, programın giriş sonrası tuttuğu alanlarla yazılır.
            var u = server.SignIn(user);
            Directory.CreateDirectory(data);
            var file = Path.Combine(data, "settings.json");
            var s = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? [] : [];
            s["accountId"] = u.Uid; s["accountEmail"] = u.Email; s["accountName"] = u.Name;
            s["accountProvider"] = "password"; s["accountRefresh"] = u.Refresh; s["accountVerified"] = true;
            File.WriteAllText(file, s.ToJsonString());
            Console.WriteLine("signed in " + u.Email + " as " + u.Uid);
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
