// Stand-in for Windows.Media.Ocr and Windows.Globalization.Language: Windows' text recognition is not on this
// machine. As Windows does when no OCR language pack is installed, no engine can be created:
// TryCreateFromUserProfileLanguages and TryCreateFromLanguage return null and no language is available.
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Globalization;

    public sealed class OcrEngine
    {
        OcrEngine() { }

        public static IReadOnlyList<Language> AvailableRecognizerLanguages { get; } = Array.Empty<Language>();
        public static uint MaxImageDimension => 10000;

        public static OcrEngine? TryCreateFromUserProfileLanguages() => null;
        public static OcrEngine? TryCreateFromLanguage(Language language) => null;

        // Motor oluşturulamadığından buraya hiçbir çağrı ulaşmaz.
        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            throw new NotSupportedException("Yazı tanıma (Windows.Media.Ocr) bu makinede yok.");
    }

    public sealed class OcrResult
    {
        OcrResult() { }
        // Yalnız testler kurar (InternalsVisibleTo Welvavel.Tests): program bir sonuç hiç görmez.
        internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;
        public IReadOnlyList<OcrLine> Lines { get; } = Array.Empty<OcrLine>();
    }

    public sealed class OcrLine
    {
        OcrLine() { }
        internal OcrLine(IReadOnlyList<OcrWord> words) { Words = words; Text = string.Join(" ", words.Select(w => w.Text)); }
        public string Text { get; } = "";
        public IReadOnlyList<OcrWord> Words { get; } = Array.Empty<OcrWord>();
    }

    public sealed class OcrWord
    {
        OcrWord() { }
        internal OcrWord(string text, Rect box) { Text = text; BoundingRect = box; }
        public string Text { get; } = "";
        public Rect BoundingRect { get; }
    }
}
