using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Welvavel;

// Sol Alt'a iki kez basılı tutunca ekran kararır, yalnızca fare imlecinin çevresi aydınlık kalır
// (imleci bulmak ya da bir yeri göstermek için). Alt bırakılınca kapanır.
static class Spotlight
{
    static SpotForm? form;

    /// <summary>Opens the dimmed layer over every screen with a light circle that follows the pointer.</summary>
    public static void Show()
    {
        if (form is { IsDisposed: false }) { form.Restart(); return; }
        form = new SpotForm();
        form.Restart();
    }

    /// <summary>Fades the layer out and closes it.</summary>
    public static void Hide() => form?.FadeOut();

    sealed class SpotForm : Form
    {
        readonly System.Windows.Forms.Timer tick = new() { Interval = 15 };
        Point at;
        float level;          // 0..1: kararma; açılıp kapanırken yumuşakça değişir
        bool closing;

        public SpotForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Bounds = SystemInformation.VirtualScreen;
            BackColor = Color.Black;
            DoubleBuffered = true;
            Opacity = 0;
            tick.Tick += (_, _) => Step();
        }

        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Tıklamalar alttaki pencerelere geçer; alt-tab'da görünmez.
                cp.ExStyle |= 0x80000 /*WS_EX_LAYERED*/ | 0x20 /*WS_EX_TRANSPARENT*/ | 0x80 /*WS_EX_TOOLWINDOW*/ | 0x8000000 /*WS_EX_NOACTIVATE*/;
                return cp;
            }
        }

        public void Restart()
        {
            closing = false;
            at = Cursor.Position;
            UpdateHole();
            if (!Visible) base.Show();
            tick.Start();
        }

        public void FadeOut() { closing = true; tick.Start(); }

        int Radius => (int)(Math.Max(90, Screen.FromPoint(at).Bounds.Height / 8) * (closing ? 1 + (1 - level) : 1));

        void Step()
        {
            level = Math.Clamp(level + (closing ? -0.12f : 0.12f), 0, 1);
            Opacity = 0.6 * level;
            var p = Cursor.Position;
            if (p != at || closing) { at = p; UpdateHole(); }
            if (closing && level <= 0)
            {
                tick.Stop();
                Close();
                if (form == this) form = null;
            }
        }

        /// <summary>The light is a hole in the window: the pointer's surroundings are not covered at all.</summary>
        void UpdateHole()
        {
            var local = new Point(at.X - Left, at.Y - Top);
            int r = Radius;
            using var path = new GraphicsPath();
            path.AddRectangle(new Rectangle(Point.Empty, Size));
            path.AddEllipse(local.X - r, local.Y - r, r * 2, r * 2);
            var old = Region;
            Region = new Region(path);            // çift kapsanan daire boş kalır (alternate dolgu)
            old?.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tick.Dispose();
            base.Dispose(disposing);
        }
    }
}
