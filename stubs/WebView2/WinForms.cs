// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2: the Edge WebView2 runtime can't run on this
// machine. This is a real WinForms Control (it docks, sizes and paints its background colour) whose
// CoreWebView2 plays the page's part from the page's WELVAVEL_PAGE* file instead of rendering one (see CoreWebView2.cs).
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        // The thread that made the control is the one its events are raised on, as with the real one.
        private readonly SynchronizationContext ui;

        public WebView2()
        {
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.White;
        }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public double ZoomFactor { get; set; } = 1.0;

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        /// <summary>Completes at once; with no environment a default one is made.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment(), ui);
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (CoreWebView2 != null) CoreWebView2.Closed = true;
            base.Dispose(disposing);
        }
    }
}
