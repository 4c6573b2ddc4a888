// Stand-in for the Windows OCR engine (Windows.Media.Ocr, Windows.Globalization) on hosts without
// Windows: not the Windows SDK projection. Recognition is handed to Debian's tesseract command
// (packages tesseract-ocr, tesseract-ocr-eng), whose TSV word rows become lines and words.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);
}

namespace Windows.Globalization
{
    /// <summary>A BCP-47 tag; an unknown or malformed one throws.</summary>
    public sealed class Language
    {
        public Language(string languageTag)
        {
            TesseractCode = CultureInfo.GetCultureInfo(languageTag, predefinedOnly: true).ThreeLetterISOLanguageName;
            LanguageTag = languageTag;
        }

        public string LanguageTag { get; }

        /// <summary>The ISO 639-2 code that names tesseract's language data, such as eng for en-US.</summary>
        internal string TesseractCode { get; }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private static readonly Lazy<string[]> InstalledCodes = new(ListTesseractLanguages);

        private OcrEngine(Language language) => RecognizerLanguage = language;

        public Language RecognizerLanguage { get; }

        /// <summary>One tag for each tesseract language that a neutral culture names.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
            InstalledCodes.Value
                .Select(code => CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                    .FirstOrDefault(c => c.Name.Length > 0 && c.ThreeLetterISOLanguageName == code))
                .Where(c => c != null)
                .Select(c => new Language(c!.Name))
                .ToList();

        public static bool IsLanguageSupported(Language language) => InstalledCodes.Value.Contains(language.TesseractCode);

        public static OcrEngine? TryCreateFromLanguage(Language language) =>
            IsLanguageSupported(language) ? new OcrEngine(language) : null;

        /// <summary>The current UI culture stands for the user profile's language.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            try { return TryCreateFromLanguage(new Language(CultureInfo.CurrentUICulture.Name)); }
            catch (CultureNotFoundException) { return null; }
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
        {
            var png = Path.GetTempFileName();
            try
            {
                bitmap.Bitmap.Save(png, ImageFormat.Png);
                var tsv = RunTesseract(png, "stdout", "-l", RecognizerLanguage.TesseractCode, "tsv");
                return new OcrResult(ParseTsv(tsv));
            }
            finally
            {
                File.Delete(png);
            }
        });

        /// <summary>
        /// Word rows (level 5) of tesseract's TSV, grouped into lines by page, block, paragraph and
        /// line number in the order they come.
        /// </summary>
        private static List<OcrLine> ParseTsv(string tsv)
        {
            var lines = new List<List<OcrWord>>();
            string? lastKey = null;
            foreach (var row in tsv.Split('\n').Skip(1).Select(r => r.TrimEnd('\r').Split('\t')))
            {
                if (row.Length < 12 || row[0] != "5" || string.IsNullOrWhiteSpace(row[11])) continue;
                var key = string.Join(",", row[1..5]);
                if (key != lastKey) lines.Add(new List<OcrWord>());
                lastKey = key;
                var box = row[6..10].Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                lines[^1].Add(new OcrWord(row[11].Trim(), new Rect(box[0], box[1], box[2], box[3])));
            }
            return lines.Select(words => new OcrLine(words)).ToList();
        }

        private static string[] ListTesseractLanguages() =>
            RunTesseract("--list-langs").Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

        private static string RunTesseract(params string[] args)
        {
            var startInfo = new ProcessStartInfo("tesseract")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("tesseract did not start");
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"tesseract exited {process.ExitCode}: {error.Result}");
            return output;
        }
    }

    public sealed record OcrResult(IReadOnlyList<OcrLine> Lines);

    public sealed record OcrLine(IReadOnlyList<OcrWord> Words);

    public sealed record OcrWord(string Text, Rect BoundingRect);
}
