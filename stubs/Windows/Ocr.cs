// Stand-in for Windows.Media.Ocr and Windows.Globalization.Language: Windows' text recognition is not on this
// machine; the work is handed on to Debian's tesseract. The recognizer languages are the installed tesseract
// languages (`tesseract --list-langs`, e.g. eng → en-US, tur → tr-TR); the user profile's language is the
// current UI culture (LANG). RecognizeAsync writes the bitmap as PNG, reads tesseract's TSV output and builds
// the lines and words with their boxes in the bitmap's pixels.
using System.Drawing.Imaging;
using System.Globalization;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) => LanguageTag = languageTag;
        internal string LanguageTag { get; }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Globalization;

    public sealed class OcrEngine
    {
        readonly string tesseract;   // tesseract'ın dil kodu (eng, tur, …)
        OcrEngine(string code) => tesseract = code;

        public static IReadOnlyList<Language> AvailableRecognizerLanguages => Installed().Select(x => x.Language).ToList();
        public static uint MaxImageDimension => 10000;

        public static OcrEngine? TryCreateFromUserProfileLanguages() => TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name));

        // Dil, etiketin ilk parçasıyla eşlenir: "tr-TR" ve "tr" aynı tanıyıcıyı bulur.
        public static OcrEngine? TryCreateFromLanguage(Language language) =>
            Installed().Where(x => Primary(x.Language.LanguageTag) == Primary(language.LanguageTag))
                .Select(x => new OcrEngine(x.Code)).FirstOrDefault();

        static string Primary(string tag) => tag.Split('-')[0].ToLowerInvariant();

        // "List of available languages …" satırından sonra birer kod; dil olmayanlar (osd) ve kültürü
        // bilinmeyenler atlanır.
        static IEnumerable<(string Code, Language Language)> Installed() =>
            Tools.Run("tesseract", ["--list-langs"]).Split('\n').Skip(1).Select(c => c.Trim())
                .Select(c => (c, culture: CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(x => x.ThreeLetterISOLanguageName == c)))
                .Where(x => x.c.Length > 0 && x.culture != null)
                .Select(x => (x.c, new Language(CultureInfo.CreateSpecificCulture(x.culture!.Name).Name)))
                .ToList();

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Async.Run(() =>
        {
            var png = Path.Combine(Path.GetTempPath(), "welvavel-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            string tsv;
            try
            {
                bitmap.Pixels.Save(png, ImageFormat.Png);
                tsv = Tools.Run("tesseract", [png, "stdout", "-l", tesseract, "tsv"]);
            }
            finally { File.Delete(png); }
            // level page block par line word left top width height conf text; kelimeler level 5
            var words = tsv.Split('\n').Skip(1).Select(l => l.Split('\t'))
                .Where(c => c.Length == 12 && c[0] == "5" && c[11].Trim().Length > 0)
                .Select(c => (line: string.Join(".", c, 1, 4), word: new OcrWord(c[11].Trim(), new Rect
                {
                    X = double.Parse(c[6], CultureInfo.InvariantCulture), Y = double.Parse(c[7], CultureInfo.InvariantCulture),
                    Width = double.Parse(c[8], CultureInfo.InvariantCulture), Height = double.Parse(c[9], CultureInfo.InvariantCulture),
                })));
            return new OcrResult(words.GroupBy(w => w.line, w => w.word).Select(g => new OcrLine(g.ToList())).ToList());
        });
    }

    public sealed class OcrResult
    {
        OcrResult() { }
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
