// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2, the browser engine behind a WebView2 control: the
// Edge runtime can't run on this machine, so no page loads or renders. It plays the page's part instead:
// after Navigate to one of the program's pages, the file that the page's variable names is played:
// WELVAVEL_PAGE for the dock's index.html, WELVAVEL_PAGE_DETACH for a detached panel (index.html with
// detach= in its address), WELVAVEL_PAGE_ROOMS for rooms.html, WELVAVEL_PAGE_ZOOM for zoom.html; other
// addresses play nothing. Each line (a JSON message such as {"id":1,"cmd":"ready"}) goes through
// WebMessageReceived with Source set to the navigated address, in order, waiting for the reply that
// carries the same id (at most 60 s) before the next; a line without an id (or id 0) expects no reply.
// Every PostWebMessageAsJson is appended as one line to the file named by WELVAVEL_PAGE_LOG (else
// standard output). A file is played once per process, by the first view of its page that navigates
// while it is named, so a reload or a second window does not repeat its commands; a file not played
// before is played. Events are raised on the UI thread, as the real engine does.
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2
    {
        private static readonly HashSet<string> Played = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object LogLock = new();

        private readonly SynchronizationContext ui;
        private readonly Dictionary<double, TaskCompletionSource<bool>> waiting = new();
        private int scripts;
        internal bool Closed;

        internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui)
        { Environment = environment; this.ui = ui; }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager => Environment.Cookies;
        public string Source { get; private set; } = "about:blank";
        /// <summary>Sayfa yüklenmediğinden başlık boştur.</summary>
        public string DocumentTitle => "";
        public bool ContainsFullScreenElement => false;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<object>? DocumentTitleChanged;
        public event EventHandler<object>? WindowCloseRequested;
        public event EventHandler<object>? ContainsFullScreenElementChanged;

        /// <summary>Gezinme sonradan, UI iş parçacığında olur: NavigationStarting (iptal edilebilir),
        /// SourceChanged, NavigationCompleted; ardından sayfanın mesajları (WELVAVEL_PAGE).</summary>
        public void Navigate(string uri) => ui.Post(_ =>
        {
            if (Closed) return;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { NavigationCompleted?.Invoke(this, new(false)); return; }
            if (Source != uri) { Source = uri; SourceChanged?.Invoke(this, new()); }
            NavigationCompleted?.Invoke(this, new(true));
            var page = PageVariable(uri) is { } name ? System.Environment.GetEnvironmentVariable(name) : null;
            if (string.IsNullOrEmpty(page)) return;
            lock (Played) if (!Played.Add(Path.GetFullPath(page))) return;
            Play(File.ReadAllLines(page), uri);
        }, null);

        private async void Play(string[] lines, string source)
        {
            foreach (var line in lines)
            {
                if (Closed) return;
                if (string.IsNullOrWhiteSpace(line)) continue;
                var id = IdOf(line);
                var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                if (id != 0) lock (waiting) waiting[id] = reply;
                WebMessageReceived?.Invoke(this, new(source, line));
                if (id == 0) continue;
                await Task.WhenAny(reply.Task, Task.Delay(TimeSpan.FromSeconds(60)));
                lock (waiting) waiting.Remove(id);
            }
        }

        /// <summary>The variable naming the file that plays the page at this address; null for any other address.</summary>
        private static string? PageVariable(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return null;
            return u.AbsolutePath.EndsWith("/index.html") ? (u.Query.Contains("detach=") ? "WELVAVEL_PAGE_DETACH" : "WELVAVEL_PAGE")
                : u.AbsolutePath.EndsWith("/rooms.html") ? "WELVAVEL_PAGE_ROOMS"
                : u.AbsolutePath.EndsWith("/zoom.html") ? "WELVAVEL_PAGE_ZOOM" : null;
        }

        /// <summary>A message's top-level numeric "id"; 0 when it has none or is not JSON.</summary>
        private static double IdOf(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetDouble() : 0;
            }
            catch (JsonException) { return 0; }
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            // One message, one line: JSON holds no raw line breaks except as whitespace.
            var line = webMessageAsJson.Replace("\r", "").Replace("\n", "");
            var log = System.Environment.GetEnvironmentVariable("WELVAVEL_PAGE_LOG");
            lock (LogLock)
            {
                if (string.IsNullOrEmpty(log)) { Console.Out.WriteLine(line); Console.Out.Flush(); }
                else
                {
                    // Shared for writing too: under Mono an append that shares only reading fails
                    // ("Sharing violation") while a reader has the log open.
                    using var fs = new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
                    fs.Write(bytes, 0, bytes.Length);
                }
            }
            var id = IdOf(line);
            TaskCompletionSource<bool>? reply = null;
            if (id != 0) lock (waiting) waiting.TryGetValue(id, out reply);
            reply?.TrySetResult(true);
        }

        /// <summary>Betik çalıştıracak sayfa yok: sonuç, tanımsız bir değerinki gibi "null"dır.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
            => Task.FromResult((++scripts).ToString());

        /// <summary>Süren bir yükleme yoktur; durduracak bir şey kalmaz.</summary>
        public void Stop() { }

        // Accepted: with no page loaded nothing asks for these hosts, resources or buffers.
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }
        public void PostSharedBufferToScript(CoreWebView2SharedBuffer sharedBuffer, CoreWebView2SharedBufferAccess access, string additionalDataAsJson) { }
    }
}
