/*
 * Runs as a worker process that validates its command-line arguments and checks the native
 * libraries and model files against fixed SHA-256 digests. It then does one of three jobs, chosen
 * by the first argument: OCR of one PNG into a UTF-8 text file, orientation detection into a JSON
 * file, or a searchable PDF built from a directory of PNGs. Run is the entry point and maps each
 * outcome to an integer exit code. RecognizeText and CountContentCharacters serve the image job,
 * and CreateSearchable serves the PDF job. Any exception becomes exit code 5.
 */
using Tesseract;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Text.Json;

namespace Belsarel.Rentalor.Ocr;
public static class OcrWorker
{
    /// <summary>
    /// Upper bound, in UTF-8 bytes, on the recognized text the image job will write; a larger
    /// result returns 4.
    /// </summary>
    public const int MaximumTextBytes = 10 * 1024 * 1024;
    public static int Run(string[] args)
    {
        int orientation = 0; float confidence = 0;
        try
        {
            // The fourth argument is the DPI for the PDF job; when it is absent or unparsable it
            // becomes 0, which fails the 96 to 150 range check below.
            int dpi = args.Length >= 4 && int.TryParse(args[3], out int value) ? value : 0;
            // For example, --ocr-pdf-worker C:\pages C:\out.pdf 120 hun is accepted, while a DPI
            // of 300 rejects the call with 2.
            bool isPdf = args.Length is 4 or 5 && args[0] == "--ocr-pdf-worker" && dpi is >= 96 and <= 150;
            bool isOrientation = args.Length == 3 && args[0] == "--orientation-worker";
            bool isImage = args.Length is 3 or 4 or 5 && args[0] == "--ocr-worker";
            if ((!isPdf && !isOrientation && !isImage) || !Path.IsPathFullyQualified(args[1]) || !Path.IsPathFullyQualified(args[2])) return 2;
            // The language sits at index 4 for the PDF job and at index 3 for the image job; the
            // orientation job and calls without a language default to hun+eng.
            string language = isPdf && args.Length == 5 ? args[4] : isImage && args.Length >= 4 ? args[3] : "hun+eng";
            if (language is not ("hun" or "eng" or "hun+eng")) return 2;
            string layout = isImage && args.Length == 5 ? args[4] : "auto";
            if (layout is not ("auto" or "sparse" or "block")) return 2;
            // The native libraries are looked up in an x64 subfolder, so a 32-bit process or a
            // missing DLL returns 3 before any work starts.
            if (!Environment.Is64BitProcess) return 3;
            string directory = AppContext.BaseDirectory;
            foreach (string file in new[] { "tesseract50.dll", "leptonica-1.82.0.dll" })
                if (!File.Exists(Path.Combine(directory, "x64", file))) return 3;
            string models = Path.Combine(directory, "enginemodels");
            // Both language models are hashed on every run, whichever language was requested, and
            // any mismatch returns 3.
            foreach ((string model, string hash) in new (string Name, string Digest)[] { ("eng","7D4322BD2A7749724879683FC3912CB542F19906C83BCC1A52132556427170B2"), ("hun","35067E7CFE102DCDC953F9A758FDFAA6296B17A1EE6D874EE780FA306430B9FB") })
            {
                if (!File.Exists(Path.Combine(models, model + ".traineddata"))) return 3;
                using FileStream stream = File.OpenRead(Path.Combine(models, model + ".traineddata"));
                if (Convert.ToHexString(SHA256.HashData(stream)) != hash) return 3;
            }
            if (isPdf)
            {
                if (!File.Exists(Path.Combine(models, "pdf.ttf"))) return 3;
                using (FileStream stream = File.OpenRead(Path.Combine(models, "pdf.ttf")))
                {
                    if (Convert.ToHexString(SHA256.HashData(stream)) != "C7845420925A23D88ED830A63957B8AF85A66A8DAF8D9FC90E843673B2EF1A59") return 3;
                    // The PDF job returns from inside this block, so the single-image checks below
                    // apply only to the image and orientation jobs.
                    return CreateSearchable(args[1], args[2], models, directory, language, dpi);
                }
            }
            using (FileStream stream = File.OpenRead(args[1]))
            {
                long length = stream.Length;
                // The input must be non-empty and at most 209,715,200 bytes, and it must decode as
                // one PNG frame of at most 40 million pixels; for example, 8000 by 5000 passes and
                // 8000 by 5001 does not.
                if (length <= 0 || length > 209_715_200) return 2;
                PngBitmapDecoder decoder = new(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                if (decoder.Frames.Count != 1 || (long)decoder.Frames[0].PixelWidth * decoder.Frames[0].PixelHeight > 40_000_000)
                    return 2;
            }
            // Set before any engine is created so the wrapper loads its native libraries from the
            // application directory.
            TesseractEnviornment.CustomSearchPath = directory;
            if (isOrientation)
            {
                if (!File.Exists(Path.Combine(models, "osd.traineddata"))) return 3;
                using (FileStream stream = File.OpenRead(Path.Combine(models, "osd.traineddata")))
                    if (Convert.ToHexString(SHA256.HashData(stream)) != "9CF5D576FCC47564F11265841E5CA839001E7E6F38FF7F7AACF46D15A96B00FF") return 3;
                using TesseractEngine detector = new(models, "osd", EngineMode.TesseractOnly);
                // Sends the engine's debug output to the Windows null device.
                detector.SetVariable("debug_file", "NUL");
                using Pix detected = Pix.LoadFromFile(args[1]);
                using Page page = detector.Process(detected, PageSegMode.OsdOnly);
                // A TesseractException here, an angle other than the four right angles, or a
                // non-finite confidence returns 6 and writes no file.
                try { page.DetectBestOrientation(out orientation, out confidence); }
                catch (TesseractException) { return 6; }
                if (orientation is not (0 or 90 or 180 or 270) || !float.IsFinite(confidence)) return 6;
                using FileStream output = new(args[2], FileMode.CreateNew, FileAccess.Write, FileShare.None);
                JsonSerializer.Serialize(output, new { Orientation = orientation, Confidence = confidence });
                // Flushes to disk before returning 0, so the caller can read the JSON as soon as
                // the process exits.
                output.Flush(true);
                return 0;
            }

            using TesseractEngine engine = new(models, language, EngineMode.LstmOnly);
            engine.SetVariable("debug_file", "NUL");
            using Pix image = Pix.LoadFromFile(args[1]);
            string text = RecognizeText(engine, image, layout);
            // The size is checked before the output file is created, so an oversized result leaves
            // no file behind.
            if (Encoding.UTF8.GetByteCount(text) > MaximumTextBytes) return 4;
            using FileStream result = new(args[2], FileMode.CreateNew, FileAccess.Write, FileShare.None);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            result.Write(bytes);
            result.Flush(true);
            return 0;
        }
        catch { return 5; }
    }
    private static string RecognizeText(TesseractEngine engine, Pix image, string layout)
    {
        PageSegMode mode = layout switch { "sparse" => PageSegMode.SparseText, "block" => PageSegMode.SingleBlock, _ => PageSegMode.Auto };
        string first; float firstConfidence;
        using (Page page = engine.Process(image, mode)) { first = page.GetText(); firstConfidence = page.GetMeanConfidence(); }
        // Only the auto layout gets a second pass; an explicit layout returns its single result.
        if (layout != "auto") return first;
        int firstContent = CountContentCharacters(first);
        // The auto result is kept when it has at least 80 letters or digits and a mean confidence
        // of at least 0.78.
        if (firstContent >= 80 && firstConfidence >= 0.78f) return first;
        using Page retry = engine.Process(image, PageSegMode.SparseText);
        string second = retry.GetText();
        int secondContent = CountContentCharacters(second);
        // The sparse retry wins if it adds at least the larger of 2 or a tenth of the first count
        // (50 needs 55, 10 needs 12), or if it loses no characters and gains at least 0.05
        // confidence.
        bool materiallyBetter = secondContent >= firstContent + Math.Max(2, firstContent / 10);
        bool saferComparableResult = secondContent >= firstContent && retry.GetMeanConfidence() >= firstConfidence + 0.05f;
        return materiallyBetter || saferComparableResult ? second : first;
    }
    private static int CountContentCharacters(string text) => text.Count(char.IsLetterOrDigit);
    private static int CreateSearchable(string directory, string outputPath, string models, string baseDirectory, string language, int dpi)
    {
        // Ordinal file-name order sets the page order; 1 to 100 pages are accepted, and an already
        // existing output path returns 2.
        string[] images = Directory.GetFiles(directory, "*.png").Order(StringComparer.Ordinal).ToArray();
        if (images.Length is < 1 or > 100 || File.Exists(outputPath)) return 2;
        // Running pixel total across all pages, capped at 200 million, so five pages of 40 million
        // pixels pass and a sixth fails.
        long inputPixels = 0;
        foreach (string path in images)
        {
            using FileStream stream = File.OpenRead(path);
            long length = stream.Length;
            if (length <= 0 || length > 209_715_200) return 2;
            PngBitmapDecoder decoder = new(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            long pixels = (long)decoder.Frames[0].PixelWidth * decoder.Frames[0].PixelHeight;
            inputPixels += pixels;
            if (decoder.Frames.Count != 1 || pixels > 40_000_000 || inputPixels > 200_000_000) return 2;
        }
        // The renderer writes temporaryBase plus .pdf inside the input directory, with a GUID
        // naming each run apart; the finally block deletes that file on any exit that did not move
        // it.
        string temporaryBase = Path.Combine(directory, ".searchable-" + Guid.NewGuid().ToString("N"));
        string temporary = temporaryBase + ".pdf";
        try
        {
            TesseractEnviornment.CustomSearchPath = baseDirectory;
            using (TesseractEngine engine = new(models, language, EngineMode.LstmOnly))
            using (IResultRenderer renderer = ResultRenderer.CreatePdfRenderer(temporaryBase, models, false))
            {
                engine.SetVariable("debug_file", "NUL");
                using (renderer.BeginDocument(string.Empty))
                {
                    for (int index = 0; index < images.Length; index++)
                    {
                        using Pix image = Pix.LoadFromFile(images[index]);
                        // Setting the resolution on each page lets the renderer size the PDF page
                        // from the DPI argument.
                        image.XRes = dpi; image.YRes = dpi;
                        using Page page = engine.Process(image, PageSegMode.Auto);
                        if (!renderer.AddPage(page)) return 5;
                        // Reports the share of pages done, for example PROGRESS:33.333 after the
                        // first of three, and flushes at once so a reader of the process output
                        // sees each page.
                        Console.WriteLine($"PROGRESS:{100.0 * (index + 1) / images.Length:0.###}");
                        Console.Out.Flush();
                    }
                }
            }
            // The file is measured only after the using blocks close the renderer; a result over
            // 209,715,200 bytes returns 4.
            long length = new FileInfo(temporary).Length;
            if (length <= 0 || length > 209_715_200) return 4;
            // Once the move succeeds, the finally block finds no temporary file to delete.
            File.Move(temporary, outputPath);
            return 0;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
