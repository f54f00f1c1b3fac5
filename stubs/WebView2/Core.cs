// Stand-in for Microsoft.Web.WebView2.Core (the environment, settings, shared buffers, web resource
// responses, cookies, event arguments and enums the program calls): the Edge WebView2 runtime can't run on
// this machine. Nothing is rendered; settings, virtual-host mappings and filters are accepted, shared
// buffers are real memory, and the page's part is played by CoreWebView2 from the page's WELVAVEL_PAGE* file.
using System.Runtime.InteropServices;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Tarayıcı ortamı: görünümler, çerezler ve yanıt/tampon üretimi ortak buradan gelir.</summary>
    public sealed class CoreWebView2Environment
    {
        internal CoreWebView2Environment() { }
        internal CoreWebView2CookieManager Cookies { get; } = new();

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, reasonPhrase, headers);

        public CoreWebView2SharedBuffer CreateSharedBuffer(ulong size) => new(size);
    }

    /// <summary>Ayarlar kabul edilir; varsayılanlar gerçek denetiminkilerdir.</summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    /// <summary>Sayfayla paylaşılan bellek: gerçek yerel bellek; Dispose onu bırakır.</summary>
    public sealed class CoreWebView2SharedBuffer : IDisposable
    {
        internal CoreWebView2SharedBuffer(ulong size)
        {
            Size = size;
            Buffer = Marshal.AllocHGlobal(checked((nint)size));
        }

        public ulong Size { get; }
        public nint Buffer { get; private set; }

        public void Dispose()
        {
            if (Buffer != 0) Marshal.FreeHGlobal(Buffer);
            Buffer = 0;
        }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        { Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers; }

        public Stream? Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) => Uri = uri;
        public string Uri { get; }
    }

    public sealed class CoreWebView2Deferral
    {
        public void Complete() { }
    }

    /// <summary>Çerez kavanozu. Burada hiçbir sayfa yüklenmediğinden çerez koyan da olmaz: kavanoz
    /// boştur, yani web hesabı "bağlı değil" görünür.</summary>
    public sealed class CoreWebView2CookieManager
    {
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) => Task.FromResult(new List<CoreWebView2Cookie>());
        public void DeleteCookie(CoreWebView2Cookie cookie) { }
    }

    public sealed class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    /// <summary>Sayfanın bıraktığı dosya (sürükle-bırak).</summary>
    public sealed class CoreWebView2File
    {
        internal CoreWebView2File(string path) => Path = path;
        public string Path { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
        public IReadOnlyList<object> AdditionalObjects { get; } = Array.Empty<object>();
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) => Request = new(uri);
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
        public CoreWebView2Deferral GetDeferral() => new();
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind) => PermissionKind = kind;
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All, Image }
    public enum CoreWebView2SharedBufferAccess { ReadOnly, ReadWrite }
    public enum CoreWebView2PermissionKind { UnknownPermission, Autoplay }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
}
