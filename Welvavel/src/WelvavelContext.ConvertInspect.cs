/*
 * Inspects a file picked for conversion and turns PDF pages into image files. ConvInspect checks
 * that the file exists and is of a convertible kind, then builds a preview suited to that kind: a
 * base64 data URI or an Apps.ThumbOf thumbnail for images, a thumbnail for videos, a rendered
 * first page for PDFs, or trimmed plain text for other documents. It returns the preview together
 * with size, dimensions, page count and the targets and modes offered for the extension.
 * ConvPdfImages loads the PDF again on the export side and writes one PNG or JPEG per page,
 * reporting progress and checking for cancellation.
 */
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Welvavel;

internal sealed partial class WelvavelContext : ApplicationContext
{
    private static async Task<object> ConvInspect(string path)
    {
        var s = new InspectState();
        s.path = path;
        ConvPremium();
        if (!File.Exists(s.path))
            throw new InvalidOperationException(L.T("Bu dosya artık yerinde yok.", "This file is no longer there."));
        string ext = ConvExt(s.path);
        string kind = ConvKind(ext);
        // A null kind means the extension is not convertible at all. Every non-null kind that is
        // not image, video or PDF falls through to the text branch further down.
        if (kind == null)
            throw new InvalidOperationException(L.T("Bu dosya türü çevrilemiyor. Resim, video ya da belge (PDF, TXT, Markdown, HTML, Word) seç.", "This file type can't be converted. Pick an image, a video or a document (PDF, TXT, Markdown, HTML, Word)."));
        var info = new FileInfo(s.path);
        s.format = ConvNorm(ext);
        string thumb = null;
        string text = null;
        s.w = 0;
        s.h = 0;
        int pages = 0;
        try
        {
            if (kind == "image")
            {
                string d = s.format;
                bool c = d == "png" || d == "jpg" || d == "webp" || d == "gif" || d == "bmp" || d == "ico";
                // Only these formats are inlined, and only up to 15 MiB (15 × 1024 × 1024 bytes).
                // Larger files, and other image formats, use a 512-pixel thumbnail, so the data
                // URI stays bounded.
                if (c && info.Length <= 15728640L)
                {
                    string mime = ConvMime(s.format);
                    byte[] bytes = await File.ReadAllBytesAsync(s.path);
                    thumb = "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
                }
                else
                {
                    thumb = Apps.ThumbOf(s.path, 512);
                }
                // WebP is skipped here, so a WebP image reports w and h as 0. ReadSize runs
                // through Task.Run, which keeps its work off the calling thread.
                if (s.format != "webp")
                {
                    await Task.Run(s.ReadSize);
                }
            }
            else if (kind == "video")
            {
                thumb = Apps.ThumbOf(s.path, 512);
            }
            else if (s.format == "pdf")
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(s.path);
                Windows.Data.Pdf.PdfDocument doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
                // PdfPage.Size is in DIPs (1/96 inch). Multiplying by 0.75 reports it in points,
                // so an 816-DIP-wide page gives w = 612.
                pages = (int)doc.PageCount;
                using (Windows.Data.Pdf.PdfPage page = doc.GetPage(0u))
                {
                    Windows.Foundation.Size l = page.Size;
                    s.w = (int)Math.Round(l.Width * 0.75);
                    l = page.Size;
                    s.h = (int)Math.Round(l.Height * 0.75);
                    using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                    {
                        // The preview is the first page only, rendered 640 pixels wide on an
                        // opaque white background.
                        await page.RenderToStreamAsync(
                            stream,
                            new Windows.Data.Pdf.PdfPageRenderOptions
                            {
                                DestinationWidth = 640u,
                                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                            });
                        // Rendering leaves the stream positioned at its end. Without rewinding,
                        // the copy below would read nothing and produce an empty image.
                        stream.Seek(0UL);
                        using (var ms = new MemoryStream())
                        {
                            await stream.AsStreamForRead().CopyToAsync(ms);
                            thumb = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            else
            {
                string m = s.format == "docx" ? Attachments.Docx(s.path) : File.ReadAllText(s.path);
                if (s.format == "html")
                {
                    // Script and style blocks are removed with their content first, because the
                    // backreference matches the same closing tag. Other tags are stripped next,
                    // and entities are decoded last, so a decoded "&lt;" cannot be mistaken for a
                    // tag and stripped.
                    m = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(m, "<(script|style)[\\s\\S]*?</\\1>", " ", RegexOptions.IgnoreCase), "<[^>]+>", " "));
                }
                // Only spaces and tabs are collapsed, so line breaks survive in the preview. A
                // 1,500-character text is cut to 1,200 characters plus "…".
                text = Regex.Replace(m, "[ \\t]+", " ").Trim();
                if (text.Length > 1200)
                {
                    text = text.Substring(0, 1200) + "…";
                }
            }
        }
        catch (Exception ex) when (s.format == "pdf")
        {
            Log.Write("dönüştür", "PDF açılamadı: " + ex.Message);
            throw new InvalidOperationException(L.T("Bu PDF açılamadı (şifreli ya da bozuk olabilir).", "This PDF couldn't be opened (it may be password-protected or damaged)."));
        }
        catch (Exception ex2)
        {
            Log.Write("dönüştür", "önizleme: " + ex2.Message);
        }
        return new
        {
            path = s.path,
            name = info.Name,
            category = kind,
            ext = s.format,
            size = info.Length,
            w = s.w,
            h = s.h,
            pages = pages,
            thumb = thumb,
            text = text,
            targets = ConvTargets(ext),
            modes = ConvModes(ext)
        };
    }

    /// <summary>
    /// Renders up to 500 pages, one image per page, at roughly 150 DPI. A single-page PDF writes
    /// straight to dst; otherwise files are named stem-1.ext, stem-2.ext and so on beside dst, each
    /// passed through CrossClip.Unique. Progress runs from 0 up to 1.0 at the end.
    /// </summary>
    private static async Task<List<string>> ConvPdfImages(string src, string dst, CancellationToken ct, Action<double> prog, string to)
    {
        Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromPathAsync(src);
        Windows.Data.Pdf.PdfDocument doc;
        try
        {
            doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        }
        catch
        {
            throw new InvalidOperationException(L.T("Bu PDF açılamadı (şifreli ya da bozuk olabilir).", "This PDF couldn't be opened (it may be password-protected or damaged)."));
        }
        // The page count is capped at 500. A PDF with no pages skips the loop, reports 1.0 and
        // returns an empty list.
        int count = (int)Math.Min(doc.PageCount, 500u);
        string dir = Path.GetDirectoryName(dst);
        string stem = Path.GetFileNameWithoutExtension(dst);
        var outputs = new List<string>();
        for (int n = 0; n < count; n++)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported before each page. For 4 pages the values are 0, 0.25, 0.5 and
            // 0.75, and the final 1.0 comes after the loop.
            prog(n / (double)count);
            using (Windows.Data.Pdf.PdfPage page = doc.GetPage((uint)n))
            {
                // An 816-DIP page gives 816 × 150 / 96 = 1275 pixels. The clamp keeps tiny pages
                // at least 200 pixels wide and huge pages at most 5000.
                uint width = (uint)Math.Clamp(page.Size.Width * 150.0 / 96.0, 200.0, 5000.0);
                using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                {
                    await page.RenderToStreamAsync(
                        stream,
                        new Windows.Data.Pdf.PdfPageRenderOptions
                        {
                            DestinationWidth = width,
                            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255)
                        });
                    stream.Seek(0UL);
                    // The single-page case writes to dst as given. Multi-page names are made
                    // unique through CrossClip.Unique.
                    string target = count == 1 ? dst : CrossClip.Unique(Path.Combine(dir, $"{stem}-{n + 1}.{to}"));
                    using (var ms = new MemoryStream())
                    {
                        await stream.AsStreamForRead().CopyToAsync(ms, ct);
                        // The rendered stream is PNG, so it is written as-is. Any other value of
                        // "to" is decoded into a Bitmap and re-encoded with ConvJpeg at 90.
                        if (to == "png")
                        {
                            await File.WriteAllBytesAsync(target, ms.ToArray(), ct);
                        }
                        else
                        {
                            // CopyToAsync leaves ms at its end, and Image.FromStream must read
                            // from the start.
                            ms.Position = 0L;
                            using (Image img = Image.FromStream(ms))
                            using (var bmp = new Bitmap(img))
                            {
                                await File.WriteAllBytesAsync(target, ConvJpeg(bmp, 90L), ct);
                            }
                        }
                        outputs.Add(target);
                    }
                }
            }
        }
        prog(1.0);
        return outputs;
    }
}
