using System.Drawing;
using System.Reflection;

/// <summary>
/// WelvavelContext's own rules that chat and the file converter rest on: units and amounts, the
/// converter's targets and modes, resize sizes and names, PDF pages out of pictures and text.
/// Out of the test build until WelvavelContext compiles (see Welvavel.Tests.csproj).
/// </summary>
public class ContextTests
{
    static T Call<T>(string name, params object?[] args) =>
        (T)typeof(WelvavelContext).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    static async Task<string?> Convert(string q) => (await Call<Task<WelvavelContext.LocalReply?>>("TryConvertAsync", q))?.Text;

    [Fact]
    public async Task Units_convert_and_amounts_are_written_by_size_in_the_interface_culture()
    {
        SettingsStore.Update(s => s.Language = "en");
        Assert.Equal("5 km = 3.107 mi", await Convert("5 km in miles"));
        Assert.Equal("-40 °C = -40 °F", await Convert("-40 c in f"));        // through Celsius
        Assert.Null(await Convert("-5 km in miles"));                         // a negative only for temperatures
        Assert.Equal("2 h = 7,200 s", await Convert("2 hours in seconds"));   // thousands grouped
        Assert.Equal("1 mg = 0.000001 kg", await Convert("1 mg to kg"));      // below 1: four significant digits
        SettingsStore.Update(s => s.Language = "tr");
        Assert.Equal("3,5 kg = 3.500 g", await Convert("3,5 kg kaç gram"));
        Assert.Equal("100 km = 62,137 mi", await Convert("100 km kaç mil"));
        SettingsStore.Update(s => s.Language = "en");
    }

    [Fact]
    public void Converter_offers_targets_and_modes_by_kind()
    {
        Assert.Equal(["png", "webp", "bmp", "gif", "tiff", "ico", "svg", "pdf"], Call<string[]>("ConvTargets", "jpeg"));   // not its own format
        Assert.Equal(["png", "jpg"], Call<string[]>("ConvTargets", "pdf"));
        Assert.Equal(["pdf"], Call<string[]>("ConvTargets", "markdown"));
        Assert.Equal(["mp4", "wmv", "mp3"], Call<string[]>("ConvTargets", "mov"));
        Assert.Empty(Call<string[]>("ConvTargets", "exe"));
        Assert.Equal(["convert", "crop"], Call<string[]>("ConvModes", "ico"));
        Assert.Equal(["convert", "crop", "compress"], Call<string[]>("ConvModes", "pdf"));
        Assert.Equal(["convert", "crop", "resize"], Call<string[]>("ConvModes", "png"));
        Assert.Equal(["convert"], Call<string[]>("ConvModes", "mp4"));
    }

    [Fact]
    public void Resize_fits_presets_without_enlarging_and_names_the_result()
    {
        (int, int) To(int w, int h, string preset, int ow, int oh, bool keep) => Call<(int, int)>("ResizeTo", w, h, preset, ow, oh, keep);
        Assert.Equal((1024, 768), To(4000, 3000, "medium", 0, 0, true));
        Assert.Equal((800, 600), To(800, 600, "large", 0, 0, true));     // a preset never enlarges
        Assert.Equal((400, 300), To(800, 600, "", 400, 0, true));        // one side given: the other follows
        Assert.Equal((400, 100), To(800, 600, "", 400, 100, false));     // without keep: exactly that size
        Assert.Equal((800, 300), To(800, 600, "", 0, 300, false));
        SettingsStore.Update(s => s.Language = "en");
        Assert.Equal("Medium 1024×768", Call<string>("ResizeLabel", "medium", 0, 0, (1024, 768)));
        Assert.Equal("400×?", Call<string>("ResizeLabel", "", 400, 0, (0, 0)));
    }

    [Fact]
    public void Pictures_and_text_become_pdf_pages_sized_by_their_resolution()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-pdf-" + Guid.NewGuid().ToString("N"))).FullName;
        var picture = Path.Combine(dir, "resim.pdf");
        using (var b = new Bitmap(400, 200)) Call<object?>("ConvWritePdf", new[] { b }, picture);
        Assert.Equal(new[] { 0.0, 0, 300, 150 }, Assert.Single(PdfLite.Load(File.ReadAllBytes(picture)).Pages()).Box);   // 96 DPI

        var text = Path.Combine(dir, "metin.pdf");
        Call<object?>("ConvWritePdf", Call<IEnumerable<Bitmap>>("ConvTextPages", string.Join("\n", Enumerable.Range(1, 150).Select(i => $"Satır {i}: şğüöçı"))), text);
        var pages = PdfLite.Load(File.ReadAllBytes(text)).Pages();
        Assert.InRange(pages.Count, 2, 10);
        Assert.All(pages, p => Assert.Equal(new[] { 0.0, 0, 595.2, 841.92 }, p.Box));   // A4 drawn at 150 DPI
    }
}
