using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Welvavel;

/// <summary>
/// Quick Look: Gezgin'de seçili bir dosyanın üstünde Boşluk basılı tutulunca küçük bir önizleme
/// açılır, bırakınca kapanır. Klavye kancası TextShortcuts'ta; buraya yalnızca Boşluk gelir (kanca
/// iş parçacığından).
/// </summary>
static class QuickLook
{
    /// <summary>
    /// A hold shorter than this is ordinary typing or selecting, and shows nothing.
    /// </summary>
    const int HoldMs = 350;
    static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".ico" };
    static readonly HashSet<string> Texts = new(StringComparer.OrdinalIgnoreCase) { ".txt", ".md", ".log", ".json", ".xml", ".csv", ".ini", ".cs", ".js", ".ts", ".py", ".html", ".css", ".yml", ".yaml" };

    static Form? owner;
    static Form? view;
    static volatile bool held;
    static int press;

    public static event Action? Shown;

    public static bool Enabled => SettingsStore.Current.QuickLook && !Flavor.Rooms;

    public static void Init(Form dock) => owner = dock;

    public static void OnSpace(bool down)
    {
        if (!down) { held = false; Ui.Post(Hide); return; }
        // Basılı tutulan tuşun yinelenen basışları yeni bir önizleme başlatmaz.
        if (!Enabled || held) return;
        held = true;
        var fg = GetForegroundWindow();
        if (ClassOf(fg) is not ("CabinetWClass" or "ExploreWClass")) return;
        var mine = Interlocked.Increment(ref press);
        _ = Task.Delay(HoldMs).ContinueWith(_ =>
        {
            if (!held || mine != press) return;
            var path = Selected(fg);
            if (path != null) Ui.Post(() => { if (held && mine == press) Show(path, fg); });
        });
    }

    static string ClassOf(IntPtr hwnd)
    {
        var sb = new StringBuilder(64);
        try { GetClassName(hwnd, sb, sb.Capacity); } catch { return ""; }
        return sb.ToString();
    }

    /// <summary>O Gezgin penceresinde seçili ilk öğenin yolu (Shell.Application üzerinden); yoksa null.</summary>
    static string? Selected(IntPtr hwnd)
    {
        try
        {
            if (Type.GetTypeFromProgID("Shell.Application") is not { } t) return null;
            var shell = Activator.CreateInstance(t);
            static object? Call(object o, string name, params object[] args) => o.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, o, args);
            static object? Get(object o, string name) => o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);
            var windows = Call(shell!, "Windows")!;
            var count = (int)Get(windows, "Count")!;
            for (int i = 0; i < count; i++)
            {
                if (Call(windows, "Item", i) is not { } w || Convert.ToInt64(Get(w, "HWND")) != hwnd.ToInt64()) continue;
                var items = Call(Get(w, "Document")!, "SelectedItems")!;
                if ((int)Get(items, "Count")! == 0) return null;
                return Get(Call(items, "Item", 0)!, "Path") as string;
            }
        }
        catch (Exception e) { Log.Write("quick look", "seçim okunamadı: " + e.Message); }
        return null;
    }

    static void Show(string path, IntPtr explorer)
    {
        Hide();
        if (!File.Exists(path)) return;
        var fi = new FileInfo(path);
        var screen = Screen.FromHandle(explorer).WorkingArea;
        var f = new Form
        {
            FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true, StartPosition = FormStartPosition.Manual,
            BackColor = Color.FromArgb(28, 28, 32), ForeColor = Color.FromArgb(236, 236, 240), Padding = new Padding(10),
            Size = new Size(Math.Min(720, screen.Width * 2 / 3), Math.Min(520, screen.Height * 2 / 3)), Font = new Font("Segoe UI", 9.5f),
        };
        f.Location = new Point(screen.Left + (screen.Width - f.Width) / 2, screen.Top + (screen.Height - f.Height) / 2);
        var title = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
            Text = $"{fi.Name}  ·  {Size(fi.Length)}  ·  {fi.LastWriteTime:g}" };
        Control body;
        try
        {
            if (Images.Contains(fi.Extension))
                body = new PictureBox { Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(path))), SizeMode = PictureBoxSizeMode.Zoom };
            else if (Texts.Contains(fi.Extension))
            {
                using var r = new StreamReader(path);
                var buf = new char[8000];
                var n = r.Read(buf, 0, buf.Length);
                body = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
                    BackColor = f.BackColor, ForeColor = f.ForeColor, Font = new Font(FontFamily.GenericMonospace, 9.5f), Text = new string(buf, 0, n) };
            }
            else
                body = new PictureBox { Image = Icon.ExtractAssociatedIcon(path)?.ToBitmap(), SizeMode = PictureBoxSizeMode.CenterImage };
        }
        catch (Exception e)
        {
            Log.Write("quick look", "önizlenemedi: " + e.Message);
            body = new Label { Text = L.T("Önizleme yok.", "No preview."), TextAlign = ContentAlignment.MiddleCenter };
        }
        body.Dock = DockStyle.Fill;
        f.Controls.Add(body);
        f.Controls.Add(title);
        view = f;
        if (owner is { IsDisposed: false }) f.Show(owner); else f.Show();
        Shown?.Invoke();
    }

    static string Size(long b) => b >= 1 << 20 ? $"{b / 1048576d:0.#} MB" : b >= 1024 ? $"{b / 1024d:0.#} KB" : $"{b} B";

    static void Hide()
    {
        var v = view;
        view = null;
        if (v is { IsDisposed: false }) v.Close();
    }

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
}
