// Stand-in for Windows.Data.Pdf (PdfDocument, PdfPage rendering) and Windows.UI.Color: Windows' PDF renderer is
// not on this machine; the work is handed on to Debian's poppler-utils. Loading reads the page count and each
// page's size (points → DIPs, turned with the page's rotation) from `pdfinfo`; a file it can't open (damaged,
// password) fails. A page is rendered by `pdftocairo -png -transp` to the options' destination width (height
// in proportion) and laid on the options' background colour (pdftoppm always paints white paper), then written
// into the stream as PNG.
using System.Drawing.Imaging;
using Bitmap = System.Drawing.Bitmap;
using System.Globalization;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.UI
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public Windows.UI.Color BackgroundColor { get; set; }
    }

    public sealed class PdfDocument
    {
        readonly string path;
        readonly Size[] sizes;
        PdfDocument(string path, Size[] sizes) { this.path = path; this.sizes = sizes; }

        public uint PageCount => (uint)sizes.Length;

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file) => Async.Run(() =>
        {
            var count = Regex.Match(Tools.Run("pdfinfo", [file.Path]), @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value;
            // "Page    1 size:  612 x 792 pts (letter)" ve "Page    1 rot:   90"
            var info = Tools.Run("pdfinfo", ["-f", "1", "-l", count, file.Path]);
            var rot = Regex.Matches(info, @"^Page\s+\d+ rot:\s+(\d+)", RegexOptions.Multiline).Cast<Match>().Select(m => int.Parse(m.Groups[1].Value) % 180 != 0).ToList();
            var sizes = Regex.Matches(info, @"^Page\s+\d+ size:\s+([\d.]+) x ([\d.]+) pts", RegexOptions.Multiline).Cast<Match>().Select((m, i) =>
            {
                double w = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 96 / 72, h = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72;
                return rot[i] ? new Size { Width = h, Height = w } : new Size { Width = w, Height = h };
            }).ToArray();
            return new PdfDocument(file.Path, sizes);
        });

        public PdfPage GetPage(uint pageIndex) => new(path, pageIndex + 1, sizes[pageIndex]);
    }

    public sealed class PdfPage : IDisposable
    {
        readonly string path;
        readonly uint number;   // pdftocairo'nun 1'den başlayan sayfa numarası
        internal PdfPage(string path, uint number, Size size) { this.path = path; this.number = number; Size = size; }

        public Size Size { get; }

        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) => Async.Run(() =>
        {
            var root = Path.Combine(Path.GetTempPath(), "welvavel-pdf-" + Guid.NewGuid().ToString("N"));
            Tools.Run("pdftocairo", ["-png", "-transp", "-singlefile", "-f", $"{number}", "-l", $"{number}",
                "-scale-to-x", $"{options.DestinationWidth}", "-scale-to-y", "-1", path, root]);
            try
            {
                using var page = new Bitmap(root + ".png");
                using var bmp = new Bitmap(page.Width, page.Height, PixelFormat.Format32bppArgb);
                using (var g = global::System.Drawing.Graphics.FromImage(bmp))
                {
                    var c = options.BackgroundColor;
                    g.Clear(global::System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B));
                    g.DrawImage(page, 0, 0, page.Width, page.Height);
                }
                bmp.Save(((IHasStream)outputStream).Inner, ImageFormat.Png);
            }
            finally { File.Delete(root + ".png"); }
        });

        public void Dispose() { }
    }
}
