using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace Welvavel;

/// <summary>
/// Görünmez tarayıcı sayfasında betik çalıştırır: sayfa adresine göre bir kez açılır ve oturumu korunsun
/// diye dock'ta saklanır. Betik sonucu hazır değilken null döner; sonuç gelene dek yoklanır.
/// </summary>
static class WebScrape
{
    static readonly Dictionary<string, WebView2> pages = new();

    /// <summary>Sayfayı olduğu gibi kullanır (yoksa açar) ve betiğin sonucunu bekler; süre dolarsa null.</summary>
    public static Task<string?> EvalAsync(Control host, string url, string js, TimeSpan timeout) =>
        OnUi(host, async () => await PollAsync(await PageAsync(host, url, false), js, timeout));

    /// <summary>Sayfayı yeniden açar ve betiğin sonucunu bekler; <paramref name="keep"/> kapalıysa sayfa sonra kapanır.</summary>
    public static Task<string?> RunAsync(Control host, string url, string js, TimeSpan timeout, bool keep) =>
        OnUi(host, async () =>
        {
            try { return await PollAsync(await PageAsync(host, url, true), js, timeout); }
            finally { if (!keep) Close(url); }
        });

    static async Task<WebView2> PageAsync(Control host, string url, bool renew)
    {
        if (renew) Close(url);
        if (pages.TryGetValue(url, out var view)) return view;
        view = new WebView2 { Visible = false, Size = new Size(1280, 800) };
        host.Controls.Add(view);
        pages[url] = view;
        await view.EnsureCoreWebView2Async();
        var loaded = new TaskCompletionSource<bool>();
        view.CoreWebView2.NavigationCompleted += (_, _) => loaded.TrySetResult(true);
        view.CoreWebView2.Navigate(url);
        // A page that never reports completion is still polled: its scripts may run regardless.
        await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(20)));
        return view;
    }

    static async Task<string?> PollAsync(WebView2 view, string js, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            // The result arrives JSON-encoded; a string result is unwrapped once.
            var r = await view.CoreWebView2.ExecuteScriptAsync(js);
            if (r is { Length: > 0 } and not "null")
                return JsonDocument.Parse(r).RootElement is { ValueKind: JsonValueKind.String } s ? s.GetString() : r;
            if (DateTime.UtcNow >= until) return null;
            await Task.Delay(250);
        }
    }

    static void Close(string url)
    {
        if (!pages.TryGetValue(url, out var view)) return;
        pages.Remove(url);
        view.Parent?.Controls.Remove(view);
        view.Dispose();
    }

    // The page lives on the dock's thread; calls from elsewhere are carried over to it.
    static Task<T> OnUi<T>(Control host, Func<Task<T>> work)
    {
        if (!host.InvokeRequired) return work();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.BeginInvoke(new Action(async () => { try { tcs.SetResult(await work()); } catch (Exception e) { tcs.SetException(e); } }));
        return tcs.Task;
    }
}
