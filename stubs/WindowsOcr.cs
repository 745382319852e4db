// Stand-in for Windows OCR (Windows.Media.Ocr and the Windows.* types around it) on machines without
// it: only the members Ocr.cs calls, with recognition handed on to the `tesseract` command. The
// WinRT async operations are Tasks, since Ocr.cs only awaits them.
#nullable disable // WinRT's projections carry no nullable annotations, so null checks read as on Windows.
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Globalization
{
    sealed class Language(string tag)
    {
        public string LanguageTag { get; } = tag;
    }
}

namespace Windows.Storage.Streams
{
    interface IRandomAccessStream : IDisposable;

    sealed class FileRandomAccessStream(string path) : FileStream(path, FileMode.Open, FileAccess.Read), IRandomAccessStream;
}

namespace Windows.Storage
{
    enum FileAccessMode { Read }

    sealed class StorageFile(string path)
    {
        public static Task<StorageFile> GetFileFromPathAsync(string path) => Task.FromResult(new StorageFile(path));

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode mode) =>
            Task.FromResult<IRandomAccessStream>(new FileRandomAccessStream(path));
    }
}

namespace Windows.Graphics.Imaging
{
    enum BitmapPixelFormat { Bgra8 }

    enum BitmapAlphaMode { Premultiplied }

    sealed class BitmapDecoder(Bitmap bitmap)
    {
        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            var bitmap = new Bitmap((Stream)stream);
            // Mono's GDI+ fails on the first use of a file that is not a picture; Windows fails here.
            _ = bitmap.Size;
            return Task.FromResult(new BitmapDecoder(bitmap));
        }

        // tesseract reads any PNG, so the pixels are not converted.
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha) =>
            Task.FromResult(new SoftwareBitmap(bitmap));
    }

    sealed class SoftwareBitmap(Bitmap bitmap) : IDisposable
    {
        public Bitmap Bitmap { get; } = bitmap;

        public void Dispose() => Bitmap.Dispose();
    }
}

namespace Windows.Media.Ocr
{
    sealed class OcrEngine
    {
        // tesseract names languages by ISO 639-2 codes; the two Ocr.cs looks for get Windows' tags.
        private static readonly Dictionary<string, string> _tags = new() { ["eng"] = "en-US", ["ara"] = "ar" };
        // The first line is a heading; osd (script detection) is no language.
        private static readonly string[] _codes = Tesseract("--list-langs").Split('\n').Skip(1)
            .Select(l => l.Trim()).Where(l => l is not ("" or "osd")).ToArray();
        private readonly string _code;

        private OcrEngine(string code) => _code = code;

        public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
            _codes.Select(c => new Language(_tags.TryGetValue(c, out string t) ? t : c)).ToList();

        public static OcrEngine TryCreateFromLanguage(Language language) =>
            TryCreate(_tags.FirstOrDefault(p => p.Value == language.LanguageTag).Key ?? language.LanguageTag);

        // The UI culture's three-letter name is the tesseract code (eng, ara, deu...).
        public static OcrEngine TryCreateFromUserProfileLanguages() =>
            TryCreate(CultureInfo.CurrentUICulture.ThreeLetterISOLanguageName);

        private static OcrEngine TryCreate(string code) => _codes.Contains(code) ? new(code) : null;

        // Off the UI thread, as Windows recognizes in the background.
        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
        {
            string png = Path.GetTempFileName();
            try
            {
                bitmap.Bitmap.Save(png, ImageFormat.Png);
                // Pictures here are mostly screen captures; left to guess the resolution, tesseract
                // finds no text on some short Arabic lines.
                return new OcrResult(Tesseract($"\"{png}\" stdout -l {_code} --dpi 96"));
            }
            finally
            {
                File.Delete(png);
            }
        });

        // UTF-8 so Arabic comes back right; tesseract's progress notes go to /dev/null, not our stderr.
        private static string Tesseract(string args)
        {
            using Process p = Process.Start(new ProcessStartInfo("tesseract", args + " -c debug_file=/dev/null")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }
    }

    sealed class OcrResult(string text)
    {
        public IReadOnlyList<OcrLine> Lines { get; } = text.Split('\n').Select(l => l.Trim())
            .Where(l => l != "").Select(l => new OcrLine(l)).ToList();

        public string Text => string.Join("\n", Lines.Select(l => l.Text));
    }

    sealed class OcrLine(string text)
    {
        public string Text { get; } = text;
    }
}
