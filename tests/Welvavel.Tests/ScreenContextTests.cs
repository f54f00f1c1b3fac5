using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace Welvavel.Tests;

// Ekran araçlarının sayfadan zincirleri: ekran görüntüsü, renk seçici, ekrandan yazı, QR yap/oku.
// Hepsi Premium (PremiumCommands); Xvfb ekranına konan bir pencere görüntülenir.
[Collection("program")]
public class ScreenContextTests(DockApp fx)
{
    static JsonElement Ok(JsonElement reply) { Assert.True(Json.Bool(reply, "ok"), Json.Str(reply, "error")); return Json.Obj(reply, "data"); }

    static readonly Rectangle Spot = new(100, 100, 320, 320);

    // Programın UI iş parçacığında ekrana bir pencere koyar: düz renk ya da bir resim
    Form Show(Color color, Image? image = null) => fx.OnUi(() =>
    {
        var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Spot, BackColor = color, TopMost = true, ShowInTaskbar = false };
        if (image != null) f.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.CenterImage });
        f.Show();
        Application.DoEvents();
        Cursor.Position = new Point(Spot.X + Spot.Width / 2, Spot.Y + Spot.Height / 2);
        return f;
    });

    void Close(Form f) => fx.OnUi(() => { f.Dispose(); return 0; });

    // Sayfa mesajı arka planda gider; açılan seçici (ColorPicker, RegionPicker) UI iş parçacığında bulunup sürülür
    JsonElement WithPicker<T>(string cmd, Action<T> drive) where T : Form
    {
        var reply = Task.Run(() => fx.Send(cmd));
        T? form = null;
        for (int i = 0; i < 300 && form == null && !reply.IsCompleted; i++, Thread.Sleep(100))
            form = fx.OnUi(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible));
        Assert.True(form != null, cmd + ": no " + typeof(T).Name + (reply.IsCompleted ? " " + reply.Result : ""));
        fx.OnUi(() => { drive(form); return 0; });
        return reply.GetAwaiter().GetResult();
    }

    static void Mouse(Form f, string method, MouseButtons button, int x, int y) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(MouseEventArgs)], null)!
            .Invoke(f, [new MouseEventArgs(button, button == MouseButtons.None ? 0 : 1, x, y, 0)]);

    // Seçicide pencerenin alanı sürüklenir
    static void PickSpot(RegionPicker f)
    {
        Mouse(f, "OnMouseDown", MouseButtons.Left, Spot.Left + 2, Spot.Top + 2);
        Mouse(f, "OnMouseMove", MouseButtons.Left, Spot.Right - 2, Spot.Bottom - 2);
        Mouse(f, "OnMouseUp", MouseButtons.Left, Spot.Right - 2, Spot.Bottom - 2);
    }

    [Fact]
    public void A_screenshot_of_the_screen_is_saved_as_a_png()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-shots-" + Guid.NewGuid().ToString("N"))).FullName;
        SettingsStore.Update(s => s.ShotsFolder = dir);
        var window = Show(Color.FromArgb(30, 160, 90));
        fx.Premium(true);
        try
        {
            var path = Json.Str(Ok(fx.Send("screenshot")), "path");
            Assert.Equal(dir, Path.GetDirectoryName(path));
            using var png = new Bitmap(path);
            Assert.Equal(fx.OnUi(() => Screen.PrimaryScreen.Bounds.Size), png.Size);
            Assert.Equal(Color.FromArgb(30, 160, 90).ToArgb(), png.GetPixel(Spot.X + 10, Spot.Y + 10).ToArgb());
        }
        finally { fx.Premium(false); Close(window); SettingsStore.Update(s => s.ShotsFolder = null); }
    }

    [Fact]
    public void A_colour_is_picked_from_the_screen_and_kept_as_recent()
    {
        var window = Show(Color.FromArgb(200, 40, 120));
        fx.Premium(true);
        try
        {
            var data = Ok(WithPicker<ColorPicker>("pickColor", f =>
            {
                Mouse(f, "OnMouseMove", MouseButtons.None, Spot.X + 20, Spot.Y + 20);
                Mouse(f, "OnMouseDown", MouseButtons.Left, Spot.X + 20, Spot.Y + 20);
                Mouse(f, "OnMouseUp", MouseButtons.Left, Spot.X + 20, Spot.Y + 20);
            }));
            Assert.Equal("#C82878", Json.Str(data, "hex"));
            Assert.Equal("#C82878", SettingsStore.Current.RecentColors[0]);
        }
        finally { fx.Premium(false); Close(window); }
    }

    [Fact]
    public void Text_on_the_screen_is_read_and_copied()
    {
        // Tesseract okur (Windows OCR'ının yerine geçen): seçilen alandaki yazı sayfaya ve panoya gider
        var image = new Bitmap(300, 120);
        using (var g = Graphics.FromImage(image))
        {
            g.Clear(Color.White);
            g.DrawString("Read me", new Font(FontFamily.GenericSansSerif, 40, GraphicsUnit.Pixel), Brushes.Black, 10, 30);
        }
        var window = Show(Color.White, image);
        fx.Premium(true);
        try
        {
            Assert.Equal("Read me", Json.Str(Ok(WithPicker<RegionPicker>("ocr", PickSpot)), "text"));
            Assert.Equal("Read me", fx.OnUi(Clipboard.GetText));
        }
        finally { fx.Premium(false); Close(window); }
    }

    [Fact]
    public void A_qr_code_made_on_the_page_is_read_back_from_the_screen()
    {
        fx.Premium(true);
        Form? window = null;
        try
        {
            // Sayfa matrisi çizer: 0/1 satırları, 4 hücre kenar boşluğu, hücre 6 piksel
            var qr = Ok(fx.Send("qrMake", new { text = "https://example.test/welvavel" }));
            int size = (int)Json.Num(qr, "size"), cell = 6;
            var rows = Json.Str(qr, "rows");
            Assert.Equal(size * size, rows.Length);
            var image = new Bitmap((size + 8) * cell, (size + 8) * cell);
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                for (int i = 0; i < rows.Length; i++)
                    if (rows[i] == '1') g.FillRectangle(Brushes.Black, (i % size + 4) * cell, (i / size + 4) * cell, cell, cell);
            }
            window = Show(Color.White, image);
            var data = Ok(WithPicker<RegionPicker>("readQr", PickSpot));
            Assert.Equal(new[] { "https://example.test/welvavel" }, Json.Obj(data, "texts").EnumerateArray().Select(t => t.GetString()));
        }
        finally { fx.Premium(false); if (window != null) Close(window); }
    }
}
