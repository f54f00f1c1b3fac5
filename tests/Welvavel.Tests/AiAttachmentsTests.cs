using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;

/// <summary>Attachments: text out of a Word and an Excel file, pictures shrunk before they are sent.</summary>
[Collection("ai")]
public class AiAttachmentsTests
{
    static string Dir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-ek-" + Guid.NewGuid().ToString("N"))).FullName;

    static string Zip(string path, params (string Name, string Xml)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, xml) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml);
        return path;
    }

    [Fact]
    public async Task WordAndExcelTextAndAResizedPicture()
    {
        var dir = Dir();
        var docx = Zip(Path.Combine(dir, "rapor.docx"), ("word/document.xml",
            "<w:document><w:body><w:p><w:r><w:t>Birinci</w:t></w:r><w:r><w:tab/><w:t>paragraf &amp; sonu</w:t></w:r></w:p>" +
            "<w:p></w:p><w:p></w:p><w:p></w:p><w:p><w:r><w:t>İkinci</w:t></w:r><w:br/><w:r><w:t>satır</w:t></w:r></w:p></w:body></w:document>"));
        var xlsx = Zip(Path.Combine(dir, "tablo.xlsx"),
            ("xl/sharedStrings.xml", "<sst><si><t>Ad</t></si><si><t>Tutar</t></si><si><t>Kira</t></si></sst>"),
            ("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c></row>" +
                "<row r=\"2\"><c r=\"A2\" t=\"s\"><v>2</v></c><c r=\"B2\"><f>SUM(C2:D2)</f><v>1500</v></c><c r=\"C2\" t=\"inlineStr\"><is><t>not</t></is></c></row></sheetData></worksheet>"));
        var png = Path.Combine(dir, "ekran.png");
        using (var big = new Bitmap(4000, 3000)) big.Save(png, ImageFormat.Png);

        var ready = await Attachments.PrepareAsync([docx, xlsx, png], 10_000);

        Assert.Contains("--- rapor.docx ---\nBirinci\tparagraf & sonu\n\nİkinci\nsatır\n", ready.Text.Replace("\r", ""));
        Assert.Contains("--- tablo.xlsx ---\nAd\tTutar\nKira\t1500\tnot\n", ready.Text.Replace("\r", ""));
        var shot = Assert.Single(ready.Images);
        Assert.Equal(Path.Combine(AgentTools.Work, "ek-1.png"), shot);
        Assert.Equal("ekran.png", Assert.Single(ready.ImageNames));
        using var small = Image.FromFile(shot);
        Assert.Equal((1600, 1200), (small.Width, small.Height));
    }

    [Fact]
    public async Task TextPastTheBudgetIsCutThenLeftOut()
    {
        var dir = Dir();
        var a = Path.Combine(dir, "a.txt"); File.WriteAllText(a, new string('x', 500));
        var b = Path.Combine(dir, "b.txt"); File.WriteAllText(b, "ikinci");
        var ready = await Attachments.PrepareAsync([a, b], 300);
        Assert.Contains(new string('x', 300) + "\n…(rest of the file cut)", ready.Text.Replace("\r", ""));
        Assert.Contains("--- b.txt --- (left out: too long)", ready.Text);
        Assert.DoesNotContain("ikinci", ready.Text);
    }

    [Fact]
    public void ABinaryFileIsRefused()
    {
        var bin = Path.Combine(Dir(), "veri.bin");
        File.WriteAllBytes(bin, [1, 0, 2, 0]);
        Assert.Null(Attachments.Kind(bin));
        Assert.Throws<Exception>(() => Attachments.Describe([bin]));
    }
}
