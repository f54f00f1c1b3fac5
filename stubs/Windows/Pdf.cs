// Stand-in for Windows.Data.Pdf (PdfDocument, PdfPage rendering) and Windows.UI.Color: Windows' PDF renderer is
// not on this machine and is not rebuilt. Loading a document fails with NotSupportedException, which the
// callers report as a PDF that could not be opened.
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
        PdfDocument() { }

        public uint PageCount { get; }

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file) =>
            Async.Fail<PdfDocument>(new NotSupportedException("PDF görüntüleme (Windows.Data.Pdf) bu makinede yok."));

        // Belge açılamadığından sayfalara hiçbir çağrı ulaşmaz.
        public PdfPage GetPage(uint pageIndex) => throw new ArgumentOutOfRangeException(nameof(pageIndex));
    }

    public sealed class PdfPage : IDisposable
    {
        PdfPage() { }
        public Size Size { get; }
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) =>
            Async.Fail<bool>(new NotSupportedException("PDF görüntüleme (Windows.Data.Pdf) bu makinede yok."));
        public void Dispose() { }
    }
}
