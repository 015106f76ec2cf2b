/*
 * Compares two PDFs by rendering every page at 72 DPI and matching pixels exactly at the same page
 * position. Both sources are first checked for file size, page count and estimated pixel area.
 * Each is then rendered into its own temporary subdirectory, and the two PNG lists are paired by
 * sorted position. For every page that differs, a red-on-gray difference image is written,
 * followed by a JSON report and a text report. The temporary subdirectories are removed in the
 * finally block whatever the outcome.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using System.Text;
using System.Text.Json;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Pdf;

namespace Belsarel.Rentalor.Rendering;

/// <summary>Exact rendered-pixel comparison of two PDFs at 72 DPI.</summary>
public sealed class PdfComparisonProcessor : IDocumentProcessor
{
    /// <summary>
    /// MissingFirst or MissingSecond is true when that PDF has no page at this position; its width
    /// and height are then zero.
    /// </summary>
    public sealed record PageDifference(int Page, int FirstWidth, int FirstHeight, int SecondWidth, int SecondHeight, bool MissingFirst, bool MissingSecond, long ChangedPixels);
    public sealed record ComparisonReport(int Dpi, string Method, int[] DifferentPages, List<PageDifference> Pages);
    public bool CanProcess(string toolId) => toolId == "pdf.compare";
    public bool ProducesDirectory(string toolId) => true;

    /// <summary>
    /// Progress runs on a 0–100 scale: 0–30 for rendering the first PDF, 30–60 for the second, and
    /// 60–95 for comparing pages.
    /// </summary>
    public async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput, PdfOptions options, Action<double> progress, CancellationToken token)
    {
        // The order of the list matters, because every report labels the first path as "first" and
        // the second as "second".
        if (!CanProcess(toolId) || sourcePaths.Count != 2) throw new UserOperationException("Az összehasonlításhoz pontosan két PDF szükséges, a lista sorrendjében.");
        token.ThrowIfCancellationRequested();
        // Both files stay open with FileShare.Read for the whole method, so no other process can
        // open them for writing while they are checked and rendered.
        using var leaseA = new FileStream(sourcePaths[0], FileMode.Open, FileAccess.Read, FileShare.Read);
        using var leaseB = new FileStream(sourcePaths[1], FileMode.Open, FileAccess.Read, FileShare.Read);
        long total = 0;
        foreach (var source in sourcePaths)
        {
            using var lease = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
            // 209,715,200 bytes is 200 × 1024 × 1024; an empty file is also rejected.
            if (lease.Length <= 0 || lease.Length > 209_715_200L) throw new UserOperationException("Egy PDF legfeljebb 200 MB lehet.");
            using var document = PdfReader.Open(lease, PdfDocumentOpenMode.Import);
            PdfSharpProcessor.ValidateSource(document, false);
            int count = document.PageCount; if (count is < 1 or > 100) throw new UserOperationException("PDF-enként 1–100 oldal hasonlítható össze.");
            // At 72 DPI one point is one pixel, so the page area is estimated before rendering.
            // For example, A4 at 595.28 × 841.89 pt gives 596 × 842 = 501,832 pixels, counted
            // against 10 million per page and 100 million across both PDFs together.
            foreach (PdfPage page in document.Pages) { token.ThrowIfCancellationRequested(); double pixels = Math.Ceiling(page.Width.Point) * Math.Ceiling(page.Height.Point); if (!double.IsFinite(pixels) || pixels < 1 || pixels > 10_000_000) throw Limit(); total += (long)pixels; if (total > 100_000_000L) throw Limit(); }
        }
        // Random names keep concurrent runs from sharing a render directory inside the output
        // folder.
        string firstDirectory = Path.Combine(temporaryOutput, ".compare-a-" + Guid.NewGuid().ToString("N")); string secondDirectory = Path.Combine(temporaryOutput, ".compare-b-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(firstDirectory); Directory.CreateDirectory(secondDirectory);
        try
        {
            var renderer = new PdfiumPdfRenderer();
            await renderer.RenderAsync(sourcePaths[0], firstDirectory, new PdfRasterOptions { Dpi = 72 }, p => progress(p * 0.30), token);
            await renderer.RenderAsync(sourcePaths[1], secondDirectory, new PdfRasterOptions { Dpi = 72 }, p => progress(30 + p * 0.30), token);
            // After the ordinal sort, entry i of each list is treated as page i + 1.
            string[] first = Directory.GetFiles(firstDirectory, "*.png").Order(StringComparer.Ordinal).ToArray();
            string[] second = Directory.GetFiles(secondDirectory, "*.png").Order(StringComparer.Ordinal).ToArray();
            List<PageDifference> pages = []; long totalPixels = 0;
            // The loop runs to the longer page count, so the shorter PDF yields a null bitmap for
            // its extra positions.
            for (int index = 0; index < Math.Max(first.Length, second.Length); index++)
            {
                token.ThrowIfCancellationRequested();
                using var a = index < first.Length ? SKBitmap.Decode(first[index]) : null;
                using var b = index < second.Length ? SKBitmap.Decode(second[index]) : null;
                // Because && binds tighter than ||, this fails only when an existing image could
                // not be decoded.
                if (index < first.Length && a is null || index < second.Length && b is null) throw new UserOperationException("Az egyik oldalkép nem olvasható.");
                // The canvas covers both images. For example, 595×842 and 612×792 give 612×842.
                int width = Math.Max(a?.Width ?? 0, b?.Width ?? 0), height = Math.Max(a?.Height ?? 0, b?.Height ?? 0);
                totalPixels += (long)(a?.Width ?? 0) * (a?.Height ?? 0) + (long)(b?.Width ?? 0) * (b?.Height ?? 0);
                // The canvas can be larger than either image, so its own area is limited as well
                // as the running total of the actual rendered pixels.
                if ((long)width * height > 10_000_000L || totalPixels > 100_000_000L) throw Limit();
                using var difference = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
                long changed = 0;
                for (int y = 0; y < height; y++)
                {
                    token.ThrowIfCancellationRequested();
                    for (int x = 0; x < width; x++)
                    {
                        bool inFirst = a is not null && x < a.Width && y < a.Height, inSecond = b is not null && x < b.Width && y < b.Height;
                        SKColor colorA = inFirst ? a!.GetPixel(x, y) : SKColors.White, colorB = inSecond ? b!.GetPixel(x, y) : SKColors.White;
                        // A pixel outside one image counts as changed even if the other image is
                        // white there. Matching pixels become light gray: the luminance weights
                        // sum to 1000, so 0–255000 maps to 0–45, and black becomes 210 while white
                        // becomes 255.
                        if (inFirst != inSecond || colorA != colorB) { changed++; difference.SetPixel(x, y, new SKColor(230, 55, 65)); }
                        else { byte gray = (byte)(210 + (colorA.Red * 299 + colorA.Green * 587 + colorA.Blue * 114) * 45 / 255000); difference.SetPixel(x, y, new SKColor(gray, gray, gray)); }
                    }
                }
                pages.Add(new PageDifference(index + 1, a?.Width ?? 0, a?.Height ?? 0, b?.Width ?? 0, b?.Height ?? 0, a is null, b is null, changed));
                // Pages without changes produce no difference image.
                if (changed > 0)
                {
                    token.ThrowIfCancellationRequested();
                    using var encoded = difference.Encode(SKEncodedImageFormat.Png, 100);
                    // CreateNew throws if the file already exists; page 7, for example, becomes
                    // elteres_0007.png.
                    using var output = new FileStream(Path.Combine(temporaryOutput, $"elteres_{(index + 1):D4}.png"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    encoded.SaveTo(output); output.Flush(true);
                }
                progress(60.0 + 35.0 * (index + 1) / Math.Max(first.Length, second.Length));
            }
            int[] different = pages.Where(static page => page.ChangedPixels > 0).Select(static page => page.Page).ToArray();
            var report = new ComparisonReport(72, "Exact rendered pixel comparison; not semantic equivalence", different, pages);
            await WriteNew(Path.Combine(temporaryOutput, "osszehasonlitas.json"), JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }), token);
            var textBuilder = new StringBuilder("PDF-ek vizuális összehasonlítása – 72 DPI\n\nAz azonos sorszámú oldalak képpontjait hasonlítottuk össze. Ez nem szemantikai ellenőrzés; apró részletek és nem látható tartalmak eltérései rejtve maradhatnak.\nA piros képpont eltérést vagy hiányzó oldalterületet jelöl. A halványszürke képpont azonos.\n\n");
            textBuilder.AppendLine($"Eltérő oldalak: {(different.Length == 0 ? "nincs kimutatott eltérés" : string.Join(", ", different))}");
            foreach (var page in pages) textBuilder.AppendLine($"{page.Page}. oldal: első {page.FirstWidth}×{page.FirstHeight} px, második {page.SecondWidth}×{page.SecondHeight} px; eltérő képpont: {page.ChangedPixels}; hiányzik: {(page.MissingFirst ? "első PDF" : page.MissingSecond ? "második PDF" : "egyikből sem")}");
            await WriteNew(Path.Combine(temporaryOutput, "osszehasonlitas.txt"), textBuilder.ToString(), token);
            token.ThrowIfCancellationRequested();
            // The result counts the difference images plus the JSON and text reports.
            return new DocumentResult(different.Length + 2);
        }
        finally
        {
            // Cleanup runs after success, failure or cancellation alike.
            foreach (var directory in new[] { firstDirectory, secondDirectory }) { foreach (var file in Directory.EnumerateFiles(directory)) File.Delete(file); Directory.Delete(directory); }
        }
    }

    private static UserOperationException Limit() => new("Legfeljebb 10 megapixel lehet egy oldalkép vagy összehasonlító kép, és 100 megapixel a két PDF összes oldala együtt. Bontsa kisebb részekre a dokumentumokat.");
    private static async Task WriteNew(string path, string content, CancellationToken token)
    {
        // CreateNew prevents overwriting an existing report, and Flush(true) pushes the bytes to
        // disk before returning.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await output.WriteAsync(Encoding.UTF8.GetBytes(content), token); output.Flush(true);
    }
}
