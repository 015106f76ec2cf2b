/*
 * Builds one PDF with one A4 page per input image, in input order. It first checks the tool id, an
 * image count of 1–100, a defined orientation, a margin of 0–50 mm and a combined file size of at
 * most 200 MB (209,715,200 bytes). Each image is then converted to PNG by the injected processor,
 * loaded, counted against a 40-megapixel total for the whole batch, and drawn centred and scaled
 * to fit inside the margins. The document is written to a new file and reopened to confirm it has
 * one page per image; progress runs 5–80 during conversion, then 85, then 99.
 */
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.IO;

namespace Belsarel.Rentalor.Documents;

/// <summary>Rajzol elő képeket PDF oldalakra, sorban.</summary>
public sealed class ImagePdfProcessor(IFileProcessor? imageProcessor = null) : IDocumentProcessor
{
    /// <summary>
    /// Falls back to the WIC-based image processor when no processor is injected.
    /// </summary>
    private readonly IFileProcessor imageProcessor = imageProcessor ?? new WicImageProcessor();
    public bool CanProcess(string toolId) => toolId == ToolIds.PdfImages;
    public bool ProducesDirectory(string toolId) => false;

    public async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput, PdfOptions options, Action<double> progress, CancellationToken token)
    {
        if (!CanProcess(toolId)) throw new UserOperationException("Ismeretlen képes PDF-művelet.");
        int imageCount = sourcePaths.Count;
        if (imageCount is < 1 or > 100) throw new UserOperationException("Egy PDF-hez 1–100 képet adjon hozzá.");
        if (!Enum.IsDefined(options.ImageOrientation) || options.ImageMarginMm is < 0 or > 50)
            throw new UserOperationException("Érvénytelen oldaltájolás vagy margó. A margó 0–50 mm lehet.");
        long inputBytes = 0;
        foreach (string image in sourcePaths)
        {
            token.ThrowIfCancellationRequested();
            // The checked sum throws OverflowException rather than wrapping, and the size is
            // tested after each file, so the loop stops at the first file that pushes the total
            // past the limit.
            inputBytes = checked(inputBytes + new FileInfo(image).Length);
            if (inputBytes > 209_715_200) throw new UserOperationException("A képek összmérete legfeljebb 200 MB lehet.");
        }
        using PdfDocument document = new();
        long totalPixels = 0;
        for (int index = 0; index < sourcePaths.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            using MemoryStream png = new();
            // The callback maps per-image progress 0–100 into the 5–80 band: for image index 2 of
            // 4 at 50, it reports 5 + 75 × 2.5 / 4 = 51.875.
            await imageProcessor.ProcessAsync(ToolIds.ImageConvert, sourcePaths[index], png,
                new ImageOptions { Format = ImageOutputFormat.Png }, value => progress(5 + (75 * (index + value / 100.0) / sourcePaths.Count)), token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Rewinds the buffer so XImage reads the PNG from its start.
            png.Position = 0;
            using XImage image = XImage.FromStream(png);
            // The pixel limit is cumulative across all images, so several medium images can exceed
            // it together.
            totalPixels = checked(totalPixels + (long)image.PixelWidth * image.PixelHeight);
            if (image.PixelWidth <= 0 || image.PixelHeight <= 0 || totalPixels > 40_000_000)
                throw new UserOperationException("Egy képes PDF-ben összesen legfeljebb 40 megapixel dolgozható fel. Bontsa kisebb csoportokra a képeket.");
            // Auto picks landscape only for strictly wider images, so a square image gets a
            // portrait page.
            bool landscape = options.ImageOrientation == PdfImageOrientation.Landscape || (options.ImageOrientation == PdfImageOrientation.Auto && image.PixelWidth > image.PixelHeight);
            PdfPage page = document.AddPage();
            page.Width = XUnit.FromMillimeter(landscape ? 297 : 210);
            page.Height = XUnit.FromMillimeter(landscape ? 210 : 297);
            double margin = XUnit.FromMillimeter(options.ImageMarginMm).Point;
            // The smaller axis ratio keeps the aspect ratio and may enlarge small images; with
            // Auto and a 10 mm margin (28.35 pt), a 1000 × 500 image on landscape A4 gets
            // min(785.2 / 1000, 538.6 / 500) = 0.785, giving 785 × 393 pt.
            double scale = Math.Min((page.Width.Point - margin * 2) / image.PixelWidth, (page.Height.Point - margin * 2) / image.PixelHeight);
            double width = image.PixelWidth * scale, height = image.PixelHeight * scale;
            using XGraphics graphics = XGraphics.FromPdfPage(page);
            // Half the leftover width and height centres the image on the page.
            graphics.DrawImage(image, (page.Width.Point - width) / 2, (page.Height.Point - height) / 2, width, height);
        }
        token.ThrowIfCancellationRequested();
        progress(85);
        // CreateNew throws if the temporary file already exists, and Flush(true) pushes the bytes
        // to disk before the file is reopened.
        using (FileStream stream = new(temporaryOutput, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
            document.Save(stream);
            stream.Flush(true);
        }
        token.ThrowIfCancellationRequested();
        using PdfDocument validation = PdfReader.Open(temporaryOutput, PdfDocumentOpenMode.Import);
        if (validation.PageCount != sourcePaths.Count) throw new UserOperationException("A képes PDF oldalszámának ellenőrzése sikertelen.");
        progress(99);
        return new DocumentResult(1);
    }
}
