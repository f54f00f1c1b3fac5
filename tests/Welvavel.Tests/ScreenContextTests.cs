using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Welvavel.Tests;

// Ekran araçlarının WelvavelContext üzerinden zincirleri: ekran görüntüsü → renk seçici, ekrandan
// yazı tipi. WelvavelContext derlenene dek Welvavel.Tests.csproj'daki <Compile Remove> bu dosyayı dışarıda tutar.
// Premium kapısı Handle'dadır (PremiumCommands); burada işin kendisi çağrılır.
public class ScreenContextTests
{
    // Xvfb ekranında renkli bir pencere açar, bağlamı kurar ve işi UI iş parçacığında yürütür.
    static T OnScreen<T>(Color color, Func<WelvavelContext, Task<T>> job, Action<Form>? picker = null)
    {
        T result = default!;
        Exception? error = null;
        var t = new Thread(() =>
        {
            using var window = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 400, 300), BackColor = color, TopMost = true };
            try
            {
                window.Show();
                Application.DoEvents();
                Cursor.Position = new Point(200, 150);
                var ctx = new WelvavelContext(devTools: false, demo: false);
                var task = job(ctx);
                // Seçici açılınca tıklanır; iş bitene dek mesajlar işlenir
                for (int i = 0; i < 500 && !task.IsCompleted; i++, Thread.Sleep(10))
                {
                    Application.DoEvents();
                    if (picker != null && Application.OpenForms.OfType<ColorPicker>().FirstOrDefault() is { } f) { picker(f); picker = null; }
                }
                result = task.GetAwaiter().GetResult();
            }
            catch (Exception e) { error = e; }
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        if (error != null) throw new Exception("screen", error);
        return result;
    }

    static Task<object?> Call(WelvavelContext ctx, string method) =>
        (Task<object?>)typeof(WelvavelContext).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)!.Invoke(ctx, null)!;

    static void Click(Form f, int x, int y)
    {
        foreach (var (name, args) in new[] { ("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)), ("OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)) })
            typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(MouseEventArgs)], null)!.Invoke(f, [args]);
    }

    [Fact]
    public void Colour_is_picked_from_a_screenshot_of_a_window()
    {
        var r = OnScreen(Color.FromArgb(30, 160, 90), ctx => Call(ctx, "PickColorAsync"), f => Click(f, 200, 150));
        Assert.Equal("#1EA05A", r!.GetType().GetProperty("hex")!.GetValue(r));
        Assert.Equal("#1EA05A", SettingsStore.Current.RecentColors[0]);
    }

    [Fact]
    public void Font_under_the_cursor_needs_windows_text_recognition()
    {
        // Windows OCR'ının yerine geçen burada dil bulamaz: FontFinder.Identify bunu açıkça söyler
        var e = Assert.Throws<Exception>(() => OnScreen(Color.White, ctx => Call(ctx, "FindFontAsync")));
        Assert.IsType<InvalidOperationException>(e.InnerException);
    }
}
