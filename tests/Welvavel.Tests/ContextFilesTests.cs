using System.Text;

/// <summary>The converter's file rules that compile today: free names beside a file, PDF crop and compress.</summary>
public class ContextFilesTests
{
    static string Dir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvavel-donustur-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A PDF of two 612×792 pages, the first holding a 1200×900 raw RGB picture; no xref (PdfLite rebuilds it).</summary>
    static byte[] Pdf()
    {
        var ms = new MemoryStream();
        void Put(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
        var pixels = new byte[1200 * 900 * 3];
        // a photo-like picture: two gradients (thousands of colours) for PdfLite to recode as JPEG
        for (int i = 0, n = 0; n < 1200 * 900; n++) { pixels[i++] = (byte)(n % 1200 * 255 / 1200); pixels[i++] = (byte)(n / 1200 * 255 / 900); pixels[i++] = (byte)(n % 97); }
        Put("%PDF-1.7\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Put("2 0 obj\n<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 612 792] >>\nendobj\n");
        Put("3 0 obj\n<< /Type /Page /Parent 2 0 R /Resources << /XObject << /Im0 5 0 R >> >> /Contents 6 0 R >>\nendobj\n");
        Put("4 0 obj\n<< /Type /Page /Parent 2 0 R /Contents 6 0 R >>\nendobj\n");
        Put($"5 0 obj\n<< /Type /XObject /Subtype /Image /Width 1200 /Height 900 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Length {pixels.Length} >>\nstream\n");
        ms.Write(pixels, 0, pixels.Length);
        Put("\nendstream\nendobj\n6 0 obj\n<< /Length 31 >>\nstream\nq 612 0 0 459 0 333 cm /Im0 Do Q\nendstream\nendobj\n");
        Put("trailer\n<< /Root 1 0 R >>\n%%EOF\n");
        return ms.ToArray();
    }

    [Fact]
    public void Free_name_beside_a_file_counts_up_from_two()
    {
        var dir = Dir();
        var a = Path.Combine(dir, "rapor.pdf");
        Assert.Equal(a, CrossClip.Unique(a));
        File.WriteAllText(a, "");
        Assert.Equal(Path.Combine(dir, "rapor (2).pdf"), CrossClip.Unique(a));
        File.WriteAllText(Path.Combine(dir, "rapor (2).pdf"), "");
        Assert.Equal(Path.Combine(dir, "rapor (3).pdf"), CrossClip.Unique(a));
    }

    [Fact]
    public void Crop_takes_the_window_from_the_top_left_on_every_page_and_compress_shrinks_the_picture()
    {
        var src = Pdf();
        // x 25–75 %, y 0–50 % from the top: on 612×792 that is [153 396 459 792] in PDF points.
        var cropped = PdfLite.Load(Attachments.CropPdfFirstPage(src, .25f, 0f, .75f, .5f)).Pages();
        Assert.Equal(2, cropped.Count);
        Assert.All(cropped, p => Assert.Equal(new[] { 153.0, 396, 459, 792 }, p.Box));

        var small = Attachments.CompressPdf(src, 600, 60);
        Assert.True(small.Length < src.Length / 10, $"{src.Length} → {small.Length}");
        var again = PdfLite.Load(small);
        Assert.Equal(2, again.Pages().Count);
        var im = Encoding.ASCII.GetString(small);
        Assert.Contains("/DCTDecode", im);
        Assert.Contains("/Width 600", im);
    }
}
