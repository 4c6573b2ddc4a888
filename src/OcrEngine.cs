// OCR backed by Windows.Media.Ocr (UWP OCR engine).
//
// Frame:
//   request : { id, method: "ocr", params: { imagePngBase64, languages? } }
//   result  : { words: TextBlock[], engine: string, languagesUsed: string[] }
//
// Vision-only / OCR-only apps fall back to screenshot + this method.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Cursor.Rpa.Sidecar;

/// <summary>
/// Turns a base64 PNG into word boxes using the Windows OCR engine. Each WinRT async call is
/// blocked on, so the request loop handles nothing else until recognition finishes.
/// </summary>
public static class OcrEngine
{
    public static JsonNode Recognize(JsonNode? @params)
    {
        // Input problems (missing params, bad base64, empty bytes, an undecodable PNG) surface as
        // PROTOCOL_ERROR. A missing recognizer is NOT_AVAILABLE, and a recognizer failure is
        // INTERNAL.
        if (@params is not JsonObject args)
            throw new SidecarException("PROTOCOL_ERROR", "ocr requires params { imagePngBase64 }");
        string? b64 = args["imagePngBase64"]?.GetValue<string>();
        if (string.IsNullOrEmpty(b64))
            throw new SidecarException("PROTOCOL_ERROR", "ocr.imagePngBase64 is required (base64 PNG)");

        byte[] bytes;
        try { bytes = Convert.FromBase64String(b64); }
        catch (Exception ex) {
            throw new SidecarException("PROTOCOL_ERROR", "ocr.imagePngBase64 is not valid base64: " + ex.Message);
        }
        // Non-empty text can still decode to zero bytes, for example a string of only spaces,
        // since FromBase64String ignores whitespace.
        if (bytes.Length == 0)
            throw new SidecarException("PROTOCOL_ERROR", "ocr.imagePngBase64 is empty");

        // Null and empty entries are dropped, so ["en-US", "", null] becomes ["en-US"]. An absent
        // or non-array value gives an empty list, which goes straight to the profile and
        // installed-language fallbacks in SelectOcrEngine.
        var wantedLangs = (args["languages"] as JsonArray)?
            .Select(n => n?.GetValue<string>() ?? string.Empty)
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList() ?? new List<string>();

        SoftwareBitmap bitmap;
        try { bitmap = DecodePngToSoftwareBitmapAsync(bytes).GetAwaiter().GetResult(); }
        catch (Exception ex) {
            throw new SidecarException("PROTOCOL_ERROR", "ocr: failed to decode PNG: " + ex.Message);
        }
        using var decoded = bitmap; // frees the native image buffer on every exit below

        // Null only when no requested language, no profile language and no installed recognizer is
        // usable, so an unmatched request can still succeed with another language.
        var engine = SelectOcrEngine(wantedLangs);
        if (engine is null)
            throw new SidecarException(
                "NOT_AVAILABLE",
                "Windows.Media.Ocr has no installed language matching "
                + string.Join(",", wantedLangs)
                + "; install via Settings → Time & Language → Language → Add. (driver should fallback to tesseract)");

        OcrResult result;
        try { result = engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            throw new SidecarException("INTERNAL", "Windows OCR recognize failed: " + ex.Message);
        }

        var words = new JsonArray();
        // Lines are flattened: words come out in line order, then word order, and no line grouping
        // is kept.
        foreach (var line in result.Lines)
        {
            foreach (var word in line.Words)
            {
                // Coordinates are pixels of the decoded image. Math.Round uses banker's rounding,
                // so X 12.5 becomes 12 and 13.5 becomes 14, and a width of 0.4 rounds to 0 and is
                // raised to 1.
                var rect = word.BoundingRect;
                words.Add(new JsonObject
                {
                    ["text"] = word.Text ?? string.Empty,
                    ["confidence"] = 90.0, // Windows OCR doesn't expose per-word confidence
                    ["bbox"] = new JsonObject
                    {
                        ["x"] = (int)Math.Round(rect.X),
                        ["y"] = (int)Math.Round(rect.Y),
                        ["w"] = Math.Max(1, (int)Math.Round(rect.Width)),
                        ["h"] = Math.Max(1, (int)Math.Round(rect.Height)),
                    },
                });
            }
        }

        // languagesUsed holds the single language of the engine actually chosen, which may differ
        // from the request, or "default" when the engine reports none.
        return new JsonObject
        {
            ["words"] = words,
            ["engine"] = "winrt",
            ["languagesUsed"] = new JsonArray(engine.RecognizerLanguage?.LanguageTag ?? "default"),
        };
    }

    /// <summary>
    /// Requested tags are tried in order, and the first supported one wins. A malformed tag makes
    /// the Language constructor throw; that is swallowed so the next tag is tried.
    /// </summary>
    private static Windows.Media.Ocr.OcrEngine? SelectOcrEngine(List<string> requested)
    {
        // 1) requested languages (intersection.)
        foreach (var tag in requested)
        {
            try
            {
                var lang = new Language(tag);
                if (Windows.Media.Ocr.OcrEngine.IsLanguageSupported(lang))
                    return Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(lang);
            }
            catch { }
        }
        // 2) user profile fallback
        var fromProfile = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        if (fromProfile is not null) return fromProfile;
        // 3) global fallback
        var available = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages.FirstOrDefault();
        if (available is not null) return Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(available);
        return null;
    }

    /// <summary>
    /// Copies the PNG bytes into an in-memory WinRT stream, then decodes it to a BGRA8
    /// premultiplied-alpha bitmap for the recognizer.
    /// </summary>
    private static async Task<SoftwareBitmap> DecodePngToSoftwareBitmapAsync(byte[] pngBytes)
    {
        using var ms = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(ms.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(pngBytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching stops disposal of the writer from also closing ms, which the decoder reads
            // next.
            writer.DetachStream();
        }

        var decoder = await BitmapDecoder.CreateAsync(ms);
        return await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied);
    }
}
