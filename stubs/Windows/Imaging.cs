// Stand-in for Windows.Graphics.Imaging (BitmapDecoder, SoftwareBitmap): WinRT is not on this machine. The
// image is really decoded, with System.Drawing; data that is not an image fails as it does there.
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(Bitmap pixels) => Pixels = pixels;
        internal Bitmap Pixels { get; }
        public void Dispose() => Pixels.Dispose();
    }

    public sealed class BitmapDecoder
    {
        readonly byte[] data;
        BitmapDecoder(byte[] data) => this.data = data;

        /// <summary>Akışın tamamı, konumundan bağımsız olarak baştan okunur.</summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) => Async.Run(() =>
        {
            var s = ((IHasStream)stream).Inner;
            s.Position = 0;
            var copy = new MemoryStream();
            s.CopyTo(copy);
            using (Image.FromStream(new MemoryStream(copy.ToArray()))) { }   // görüntü değilse burada hata verir
            return new BitmapDecoder(copy.ToArray());
        });

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync() =>
            GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight);

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode) => Async.Run(() =>
        {
            using var img = Image.FromStream(new MemoryStream(data));
            var bmp = new Bitmap(img.Width, img.Height,
                alphaMode == BitmapAlphaMode.Premultiplied ? PixelFormat.Format32bppPArgb : PixelFormat.Format32bppArgb);
            using (var g = global::System.Drawing.Graphics.FromImage(bmp)) g.DrawImage(img, 0, 0, img.Width, img.Height);
            return new SoftwareBitmap(bmp);   // Bgra8: GDI+'nın 32 bit düzeni zaten BGRA
        });
    }
}
