/*
 * Extracts text from an image file with the Windows OCR engine, using only recognizer languages
 * installed on the system. Available and Arabic report whether any recognizer, or an Arabic one,
 * exists, and turn any failure into false. ReadAsync decodes the file once and runs each chosen
 * recognizer over that same bitmap.
 */
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace ClipGrid;

static class Ocr
{
    internal static bool Available
    {
        get
        {
            try { return OcrEngine.AvailableRecognizerLanguages.Count > 0; }
            catch { return false; }
        }
    }

    internal static bool Arabic
    {
        get
        {
            try
            {
                return OcrEngine.AvailableRecognizerLanguages.Any(l =>
                    l.LanguageTag.StartsWith("ar", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }
    }

    // Recognizes the image once per installed Arabic or English language and
    // keeps the pass that found the most letters and digits; without such a
    // language the user profile languages are used.
    internal static async Task<string> ReadAsync(string path)
    {
        try
        {
            // A missing file, like any exception below, yields an empty string, so callers cannot
            // tell failure from an image with no text.
            if (!File.Exists(path))
            {
                return "";
            }
            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read);
            // BGRA8 premultiplied is a pixel format the OCR engine accepts, and this one bitmap is
            // reused for every pass.
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
            using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            string best = "";
            // Guards against a tag listed twice, so no recognizer runs twice.
            var tried = new HashSet<string>();
            List<Language> languages = new();
            foreach (Language l in OcrEngine.AvailableRecognizerLanguages)
            {
                if (l.LanguageTag.StartsWith("ar", StringComparison.OrdinalIgnoreCase)
                    || l.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                {
                    languages.Add(l);
                }
            }
            if (languages.Count == 0)
            {
                OcrEngine profile = OcrEngine.TryCreateFromUserProfileLanguages();
                if (profile != null)
                {
                    OcrResult r = await profile.RecognizeAsync(bitmap);
                    return r.Text ?? "";
                }
                return "";
            }
            foreach (Language language in languages)
            {
                if (!tried.Add(language.LanguageTag))
                {
                    continue;
                }
                OcrEngine engine = OcrEngine.TryCreateFromLanguage(language);
                if (engine == null)
                {
                    continue;
                }
                OcrResult result = await engine.RecognizeAsync(bitmap);
                // Lines are joined with newlines here, whereas the profile path above returns the
                // engine's own Text.
                string text = string.Join("\n", result.Lines.Select(x => x.Text));
                // Strictly greater, so on a tie the earlier language keeps the result; for example
                // 40 letters from an English pass beat 25 from an Arabic one.
                if (text.Count(char.IsLetterOrDigit) > best.Count(char.IsLetterOrDigit))
                {
                    best = text;
                }
            }
            return best;
        }
        catch
        {
            return "";
        }
    }
}
