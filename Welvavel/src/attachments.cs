using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Welvavel;

/// <summary>
/// Reads the files and pictures attached to a chat. Everything is one-shot: a file
/// is read when chosen, the text gets cut to the model's length and a screenshot
/// gets resized before being sent.
/// </summary>
internal static class Attachments
{
    public const int MaxFiles = 5;
    /// <summary>
    /// 30 MB, checked per file against its size on disk.
    /// </summary>
    public const long MaxBytes = 30L * 1024 * 1024;

    // --- what Welvavel can do with a file ---------------------------------------
    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".ico" };

    private static readonly HashSet<string> TextExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".csv", ".tsv", ".json", ".xml", ".html", ".htm", ".css", ".scss",
        ".js", ".mjs", ".ts", ".tsx", ".jsx", ".vue", ".svelte", ".py", ".cs", ".java", ".kt", ".swift",
        ".c", ".cc", ".cpp", ".h", ".hpp", ".go", ".rs", ".php", ".rb", ".lua", ".dart", ".r", ".sql",
        ".sh", ".ps1", ".bat", ".cmd", ".yml", ".yaml", ".toml", ".ini", ".cfg", ".conf", ".env", ".log",
        ".srt", ".vtt", ".csproj", ".sln", ".gradle", ".tex", ".rtf"
    };

    /// <summary>What kind of attachment this is, or null when Welvavel can't read it.</summary>
    public static string? Kind(string path)
    {
        var ext = Path.GetExtension(path);
        if (ImageExt.Contains(ext)) return "image";
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return "pdf";
        if (ext is ".docx" or ".DOCX" or ".xlsx" or ".XLSX" or ".pptx" or ".PPTX") return "doc";
        if (TextExt.Contains(ext)) return "text";
        // Files with an unknown extension are still accepted when their content looks like text.
        return LooksLikeText(path) ? "text" : null;
    }

    /// <summary>Turns the picked paths into attachments. Throws on a file Welvavel can't use or that is too big.</summary>
    public static List<(string Path, string Name, long Size, string Kind)> Describe(IEnumerable<string> paths)
    {
        var result = new List<(string, string, long, string)>();
        // Paths are de-duplicated case-insensitively, matching Windows path rules.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Paths that no longer exist are skipped without an error.
            if (!File.Exists(path)) continue;
            var info = new FileInfo(path);
            if (info.Length > MaxBytes)
                throw new Exception(L.T($"\"{Path.GetFileName(path)}\" çok büyük (en çok {MaxBytes / 1048576} MB).",
                    $"\"{Path.GetFileName(path)}\" is too large ({MaxBytes / 1048576} MB max)."));
            // The size check comes before the type check, so an oversized file reports its size
            // even when its type is also unreadable.
            var kind = Kind(path)
                ?? throw new Exception(L.T($"\"{Path.GetFileName(path)}\" türündeki dosyaları okuyamıyorum. Resim, PDF, Word, Excel, PowerPoint ya da metin dosyası ekleyebilirsin.",
                    $"I can't read \"{Path.GetFileName(path)}\" files. You can attach images, PDFs, Word, Excel, PowerPoint or text files."));
            result.Add((path, Path.GetFileName(path), info.Length, kind));
        }
        return result;
    }

    /// <summary>
    /// What is on the clipboard, turned into attachments. Copied files come as the
    /// files themselves; a screenshot comes as a picture Welvavel saves for itself, the
    /// same as a pasted image.
    /// </summary>
    public static (List<(string Path, string Name, long Size, string Kind)> Files, List<string> Skipped)? Pasted()
    {
        if (System.Windows.Forms.Clipboard.ContainsFileDropList())
        {
            var describeds = new List<(string, string, long, string)>();
            var skipped = new List<string>();
            foreach (string path in System.Windows.Forms.Clipboard.GetFileDropList().Cast<string>())
            {
                // Folders and unusable files are collected as messages rather than thrown, so one
                // bad item does not stop the rest of the drop list.
                if (Directory.Exists(path)) { skipped.Add(L.T($"\"{Path.GetFileName(path)}\" bir klasör; klasör eklenemez.", $"\"{Path.GetFileName(path)}\" is a folder; folders can't be attached.")); continue; }
                try { describeds.AddRange(Describe(new[] { path })); }
                catch (Exception ex) { skipped.Add(ex.Message); }
            }
            return (describeds, skipped);
        }
        // When the clipboard also holds text, the image is ignored and null is returned, so the
        // caller handles it as an ordinary paste.
        if (!System.Windows.Forms.Clipboard.ContainsText() && System.Windows.Forms.Clipboard.ContainsImage())
        {
            using var original = System.Windows.Forms.Clipboard.GetImage();
            if (original is null) return null;
            var folder = Path.Combine(Path.GetTempPath(), "Welvavel", "yapistirilan");
            Directory.CreateDirectory(folder);
            foreach (var old in Directory.EnumerateFiles(folder))
                try { if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-1)) File.Delete(old); } catch { }
            // The name has second precision, so two pastes within the same second write to the
            // same file.
            var file = Path.Combine(folder, $"{L.T("Yapıştırılan resim", "Pasted image")} {DateTime.Now:HH.mm.ss}.png");
            original.Save(file, ImageFormat.Png);
            return (Describe(new[] { file }), new());
        }
        return null;
    }

    // --- fitting them in front of the question -------------------------------
    private const int MaxImages = 8;
    private const int PdfPages = 4;      // images from one PDF
    private const int MaxSide = 1600;    // longest side after resizing

    /// <summary>
    /// The attachments, ready to send: pictures saved where the agent reads files
    /// from, the first pages of a PDF rendered to pictures, the rest turned into text.
    /// </summary>
    public static async Task<Prepared> PrepareAsync(IReadOnlyList<string> paths, int textBudget)
    {
        string folder = AgentTools.Work;                  // files are read from there
        Directory.CreateDirectory(folder);
        // Pictures from the previous send are removed first so that numbering restarts at ek-1 and
        // old pages can't be picked up with the new ones. Files that are still locked are left
        // behind.
        foreach (var old in Directory.EnumerateFiles(folder, "ek-*"))
            try { File.Delete(old); } catch { }

        var images = new List<string>();
        var imageNames = new List<string>();              // the name each picture is attached under
        var text = new StringBuilder();
        int left = textBudget;

        foreach (var path in paths.Take(MaxFiles))
        {
            string name = Path.GetFileName(path);
            try
            {
                switch (Kind(path))
                {
                    case "image":
                        // Pictures past the cap are dropped without a note in the text.
                        if (images.Count >= MaxImages) break;
                        // Numbering follows images.Count, so pictures and PDF pages share one
                        // sequence: ek-1, ek-2 and so on.
                        string img = Path.Combine(folder, $"ek-{images.Count + 1}{(IsPhoto(path) ? ".jpg" : ".png")}");
                        await Task.Run(() => SaveImage(path, img));
                        images.Add(img);
                        imageNames.Add(name);
                        break;

                    case "pdf":
                        (List<string> pageImages, int pageCount) =
                            await PdfPagesAsync(path, folder, images.Count, Math.Min(PdfPages, MaxImages - images.Count));
                        images.AddRange(pageImages);
                        if (pageImages.Count > 0)
                            imageNames.Add(pageImages.Count >= pageCount ? name :
                                L.T($"{name} (ilk {pageImages.Count} sayfa, toplam {pageCount})",
                                    $"{name} (first {pageImages.Count} pages of {pageCount})"));
                        break;

                    default:
                        string content = await Task.Run(() => ReadText(path));
                        // When 200 characters or fewer remain, a file gets only a header line
                        // rather than a tiny fragment.
                        if (left <= 200) { text.AppendLine(L.T($"--- {name} --- (sığmadığı için eklenmedi)", $"--- {name} --- (left out: too long)")); break; }
                        // The cut marker is counted in the subtraction below, so left can drop
                        // slightly below zero. Every later text file then takes the "left out"
                        // branch.
                        if (content.Length > left) content = content[..left] + L.T("\n…(dosyanın devamı kısaltıldı)", "\n…(rest of the file cut)");
                        left -= content.Length;
                        text.AppendLine($"--- {name} ---").AppendLine(content.TrimEnd()).AppendLine(L.T("--- dosyanın sonu ---", "--- end of file ---"));
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Write("ek", $"{name}: {ex.Message}");
                text.AppendLine(L.T($"--- {name} --- (açılamadı: {ex.Message})", $"--- {name} --- (couldn't open: {ex.Message})"));
            }
        }

        // textBudget - left is the number of text characters used, including cut markers.
        Log.Write("ek", $"{paths.Count} dosya hazırlandı: {images.Count} resim, {textBudget - left} karakter yazı");
        return new Prepared(images, text.ToString(), imageNames);
    }

    /// <summary>The type of a picture file, given its name.</summary>
    public static string Mime(string file)
        => file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png";

    /// <summary>
    /// Photo-like formats are re-encoded as JPEG to keep them small, and the rest as PNG to keep
    /// them sharp and transparent.
    /// </summary>
    private static bool IsPhoto(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".webp" or ".tif" or ".tiff";

    private static void SaveImage(string src, string dst)
    {
        using var image = Image.FromFile(src);
        // Pictures are only ever shrunk, never enlarged. For example, 4000×3000 gives a scale of
        // 0.4 and comes out as 1600×1200, while 800×600 keeps a scale of 1.
        double scale = Math.Min(1.0, (double)MaxSide / Math.Max(image.Width, image.Height));
        using var bitmap = new Bitmap(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
        using (var g = Graphics.FromImage(bitmap))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Transparent areas would otherwise turn black in the JPEG.
            if (dst.EndsWith(".jpg")) g.Clear(Color.White);          // JPEG has no transparency
            g.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
        }
        if (dst.EndsWith(".jpg"))
        {
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            // JPEG quality is fixed at 88.
            using var quality = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L) } };
            bitmap.Save(dst, jpeg, quality);
        }
        else bitmap.Save(dst, ImageFormat.Png);
    }

    /// <summary>Renders up to <paramref name="count"/> pages of a PDF to pictures, in the folder Welvavel works in.</summary>
    private static async Task<(List<string> Images, int Pages)> PdfPagesAsync(string path, string dir, int start, int count)
    {
        var written = new List<string>();
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(await Windows.Storage.StorageFile.GetFileFromPathAsync(path));
        for (uint i = 0; i < document.PageCount && written.Count < count; i++)
        {
            using var page = document.GetPage(i);
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            // A landscape page gets the full 1600 width. A portrait page is narrowed in
            // proportion, so 612×792 points gives 1600·612/792 ≈ 1236. Math.Max below keeps very
            // narrow pages at 600 or wider.
            uint width = page.Size.Width >= page.Size.Height ? MaxSide : (uint)(MaxSide * page.Size.Width / page.Size.Height);
            await page.RenderToStreamAsync(stream, new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = Math.Max(600, width),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            });
            string file = Path.Combine(dir, $"ek-{start + written.Count + 1}.png");
            // Rendering leaves the stream at its end, so it is rewound before being copied out.
            stream.Seek(0);
            using (var output = File.Create(file))
                await stream.AsStreamForRead().CopyToAsync(output);
            written.Add(file);
        }
        return (written, (int)document.PageCount);
    }

    // --- reading the files --------------------------------------------------
    private static string ReadText(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".docx" => Docx(path),
        ".pptx" => Pptx(path),
        ".xlsx" => Xlsx(path),
        _ => File.ReadAllText(path),
    };

    /// <summary>Looks fairly sure the file is text: no zero bytes, and it reads as UTF-8.</summary>
    private static bool LooksLikeText(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var buffer = new byte[Math.Min(8192L, stream.Length)];
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read == 0) return true;
            // A zero byte in the first 8 KB is taken to mean a binary file. An empty file counts
            // as text (see above).
            if (Array.IndexOf(buffer, (byte)0, 0, read) >= 0) return false;
            // Up to the last three bytes are left out of the decode so that a multi-byte UTF-8
            // character cut off at the 8192-byte edge does not throw. A real decoding error throws
            // here and the catch then returns false.
            new UTF8Encoding(false, true).GetString(buffer, 0, read - Math.Min(3, read));
            return true;
        }
        catch { return false; }
    }

    /// <summary>The raw XML of one entry inside a Word, Excel or PowerPoint zip, or empty when it is missing.</summary>
    private static string Xml(ZipArchive zip, string entry)
    {
        var item = zip.GetEntry(entry);
        if (item is null) return "";
        using var reader = new StreamReader(item.Open());
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Entities are decoded only after tags are stripped, so an encoded "&amp;lt;" in the text is
    /// never mistaken for a tag.
    /// </summary>
    private static string Plain(string xml) => WebUtility.HtmlDecode(Regex.Replace(xml, "<[^>]+>", ""));

    // --- PDF kırpma ve küçültme (dönüştürücü): PdfLite ile okunur, yeniden yazılır ---------

    /// <summary>
    /// Önizlemede (ilk sayfa) seçilen pencereyi, sayfanın görünen kesirleriyle (0–1, sol üstten)
    /// her sayfaya uygular ve yeni PDF'i verir.
    /// </summary>
    internal static byte[] CropPdfFirstPage(byte[] data, float x0, float y0, float x1, float y1)
    {
        var pdf = PdfLite.Load(data);
        if (pdf.Crop(x0, y0, x1, y1) == 0)
            throw new InvalidOperationException(L.T("Bu PDF'te sayfa bulunamadı.", "No pages were found in this PDF."));
        return pdf.Save();
    }

    /// <summary>Resimleri en çok maxDim piksele, JPEG kalitesi quality'ye indirip yeniden yazar.</summary>
    internal static byte[] CompressPdf(byte[] data, int maxDim, long quality)
    {
        var pdf = PdfLite.Load(data);
        pdf.Compress(maxDim, quality, CancellationToken.None);
        return pdf.Save();
    }

    internal static string Docx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        string text = Xml(zip, "word/document.xml")
            .Replace("<w:tab/>", "\t");
        // Line breaks and paragraph ends become newlines before the tags are removed. Otherwise
        // paragraphs would run together.
        text = Regex.Replace(text, "<w:br[^>]*/>|</w:p>", "\n");
        // Runs of empty paragraphs are collapsed to at most one blank line.
        return Regex.Replace(Plain(text), @"\n{3,}", "\n\n").Trim();
    }

    private static string Pptx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var slides = zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$"))
            .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value)).ToList();
        var text = new StringBuilder();
        for (int i = 0; i < slides.Count; i++)
        {
            using var reader = new StreamReader(slides[i].Open());
            string xml = Regex.Replace(reader.ReadToEnd(), "</a:p>", "\n");
            text.AppendLine(L.T($"[Slayt {i + 1}]", $"[Slide {i + 1}]")).AppendLine(Regex.Replace(Plain(xml), @"\n{2,}", "\n").Trim());
        }
        return text.ToString().Trim();
    }

    /// <summary>Cells as values, not formulas; first few sheets only, and a row cap so a big sheet can't take over the prompt.</summary>
    private static string Xlsx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var strings = Regex.Matches(Xml(zip, "xl/sharedStrings.xml"), @"<si>(.*?)</si>", RegexOptions.Singleline)
            .Select(m => Plain(m.Groups[1].Value)).ToList();
        var sheets = zip.Entries.Where(e => Regex.IsMatch(e.FullName, @"^xl/worksheets/sheet\d+\.xml$"))
            .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value)).Take(3).ToList();
        var text = new StringBuilder();
        foreach (var sheet in sheets)
        {
            using var reader = new StreamReader(sheet.Open());
            string xml = reader.ReadToEnd();
            if (sheets.Count > 1) text.AppendLine(L.T($"[Sayfa {sheets.IndexOf(sheet) + 1}]", $"[Sheet {sheets.IndexOf(sheet) + 1}]"));
            int rows = 0;
            foreach (Match row in Regex.Matches(xml, @"<row[^>]*>(.*?)</row>", RegexOptions.Singleline))
            {
                // Each sheet stops after 400 rows, with "…" marking the cut.
                if (++rows > 400) { text.AppendLine("…"); break; }
                var cells = new List<string>();
                foreach (Match cell in Regex.Matches(row.Groups[1].Value, @"<c([^>]*?)(?:/>|>(.*?)</c>)", RegexOptions.Singleline))
                {
                    string attrs = cell.Groups[1].Value, inner = cell.Groups[2].Value;
                    var value = Regex.Match(inner, @"<v>(.*?)</v>", RegexOptions.Singleline).Groups[1].Value;
                    // A shared-string index outside the table falls through to the raw value.
                    // Inline strings are taken from their markup. Everything else is the cached
                    // value, not the formula.
                    string shown = attrs.Contains("t=\"s\"") && int.TryParse(value, out var k) && k < strings.Count ? strings[k]
                        : attrs.Contains("t=\"inlineStr\"") ? Plain(inner)
                        : WebUtility.HtmlDecode(value);
                    // Tabs and newlines inside a cell are flattened so that each row stays one
                    // tab-separated line.
                    cells.Add(shown.Replace('\t', ' ').Replace('\n', ' '));
                }
                text.AppendLine(string.Join('\t', cells).TrimEnd());
            }
        }
        return text.ToString().Trim();
    }

    /// <summary>What gets sent: one or more pictures and the text of the rest.</summary>
    /// <param name="Images">Paths of PNG/JPEG pictures already saved where the agent reads files from.</param>
    /// <param name="Text">Extracted text of the non-image attachments, one labelled block each.</param>
    /// <param name="ImageNames">The picture names, one per picture (a page note comes after the name).</param>
    public sealed record Prepared(List<string> Images, string Text, List<string> ImageNames);
}
