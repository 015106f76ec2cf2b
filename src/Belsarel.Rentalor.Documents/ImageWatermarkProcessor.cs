/*
 * Stamps one image in the centre of every page of a single PDF. It validates opacity (1–100),
 * scale (5–90) and an existing watermark file, then opens a source PDF of at most 200 MB and 2000
 * pages. Every page must be unrotated, have a MediaBox starting at the origin, no UserUnit, no
 * differing CropBox and sides of at least 72 pt. The watermark is converted to PNG, decoded to
 * BGRA32 and has its alpha scaled by the opacity. It is then re-encoded as a single XImage drawn
 * on each imported page. The output is saved to a new file and reopened to compare page counts;
 * progress covers 0–20 for the image, 20–85 for pages, then 99.
 */
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Belsarel.Rentalor.Documents;

/// <summary>Ugyanazt a képet helyezi minden oldal közepére.</summary>
public sealed class ImageWatermarkProcessor(IFileProcessor? imageProcessor = null) : IDocumentProcessor
{
    private readonly IFileProcessor imageProcessor = imageProcessor ?? new WicImageProcessor();
    public bool CanProcess(string toolId) => toolId == ToolIds.PdfImageWatermark;
    public bool ProducesDirectory(string toolId) => false;

    public async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput, PdfOptions options, Action<double> progress, CancellationToken token)
    {
        if (!CanProcess(toolId) || sourcePaths.Count != 1) throw new UserOperationException("A képes vízjelhez egy PDF szükséges.");
        if (options.WatermarkOpacity is < 1 or > 100 || options.WatermarkScalePercent is < 5 or > 90)
            throw new UserOperationException("A fedettség 1–100%, a méret 5–90% között lehet.");
        if (string.IsNullOrWhiteSpace(options.WatermarkImagePath) || !File.Exists(options.WatermarkImagePath))
            throw new UserOperationException("Válassz létező képfájlt a vízjelhez.");
        token.ThrowIfCancellationRequested();
        using FileStream sourceStream = new(sourcePaths[0], FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size is read from the open stream before any PDF parsing.
        if (sourceStream.Length > 200L * 1024 * 1024) throw new UserOperationException("A PDF legfeljebb 200 MB lehet.");
        using PdfDocument source = OpenSource(sourceStream);
        Belsarel.Rentalor.Pdf.PdfSharpProcessor.ValidateSource(source);
        if (source.PageCount > 2000) throw new UserOperationException("Legfeljebb 2000 oldal támogatott.");
        foreach (PdfPage page in source.Pages)
        {
            token.ThrowIfCancellationRequested();
            PdfRectangle box = page.MediaBox;
            // The centring below measures from a zero origin using Width and Height, so pages with
            // rotation, an offset MediaBox, a UserUnit or a different CropBox are rejected rather
            // than stamped off-centre.
            if (page.Rotate != 0 || box.X1 != 0 || box.Y1 != 0 || page.Elements.ContainsKey("/UserUnit") || (page.Elements.ContainsKey("/CropBox") && !page.CropBox.Equals(box)) ||
                !double.IsFinite(page.Width.Point) || !double.IsFinite(page.Height.Point) || page.Width.Point < 72 || page.Height.Point < 72)
                throw new UserOperationException("A vízjelhez forgatás nélküli, nem vágott, szabványos koordinátájú, legalább 72 × 72 pontos oldalak szükségesek.");
        }
        using MemoryStream normalized = new();
        // Image conversion progress is scaled into the 0–20 band.
        await imageProcessor.ProcessAsync(ToolIds.ImageConvert, options.WatermarkImagePath, normalized, new ImageOptions { Format = ImageOutputFormat.Png }, progress: p => progress(p * .2), token: token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        normalized.Position = 0;
        // Converting to Bgra32 fixes a 4-byte layout with alpha at offset 3, which the loop below
        // relies on; OnLoad decodes the stream immediately.
        FormatConvertedBitmap bitmap = new(BitmapDecoder.Create(normalized, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
        if ((long)bitmap.PixelWidth * bitmap.PixelHeight > 40_000_000) throw new UserOperationException("A vízjel legfeljebb 40 megapixeles lehet.");
        // Bgra32 rows are packed at 4 bytes per pixel, and checked arithmetic throws on overflow
        // instead of allocating a wrong-sized buffer.
        int stride = checked(bitmap.PixelWidth * 4);
        byte[] pixels = new byte[checked(stride * bitmap.PixelHeight)];
        bitmap.CopyPixels(pixels, stride, 0);
        for (int y = 0; y < bitmap.PixelHeight; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int x = 0; x < bitmap.PixelWidth; x++)
            {
                // Offset 3 of each BGRA pixel is its alpha byte.
                int alpha = y * stride + x * 4 + 3;
                // Alpha rounds; the explicit conversion is intentional.
                pixels[alpha] = (byte)((pixels[alpha] * options.WatermarkOpacity + 50) / 100);
            }
        }
        // Rebuilds the bitmap from the adjusted bytes at 96 DPI.
        BitmapSource adjusted = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(adjusted));
        using MemoryStream png = new();
        encoder.Save(png);
        png.Position = 0;
        using XImage mark = XImage.FromStream(png);
        using PdfDocument result = new();
        for (int index = 0; index < source.PageCount; index++)
        {
            token.ThrowIfCancellationRequested();
            // Importing the page requires the source to have been opened in Import mode, which
            // OpenSource does.
            PdfPage page = result.AddPage(source.Pages[index]);
            // The mark fits the page, then shrinks by the percentage: a 1000 × 500 mark on a 595 ×
            // 842 pt page at 50% gets min(0.595, 1.684) × 0.5 ≈ 0.298, giving about 298 × 149 pt.
            double scale = Math.Min(page.Width.Point / mark.PixelWidth, page.Height.Point / mark.PixelHeight) * options.WatermarkScalePercent / 100;
            double width = mark.PixelWidth * scale, height = mark.PixelHeight * scale;
            using XGraphics graphics = XGraphics.FromPdfPage(page);
            graphics.DrawImage(mark, (page.Width.Point - width) / 2, (page.Height.Point - height) / 2, width, height);
            // Reports 20–85 in equal steps after each finished page.
            progress(20 + (65.0 * (index + 1) / source.PageCount));
        }
        token.ThrowIfCancellationRequested();
        // CreateNew refuses an existing file, and Flush(true) forces the bytes to disk before
        // validation reopens it.
        using (FileStream stream = new(temporaryOutput, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
            result.Save(stream);
            stream.Flush(true);
        }
        token.ThrowIfCancellationRequested();
        using PdfDocument validation = PdfReader.Open(temporaryOutput, PdfDocumentOpenMode.Import);
        if (validation.PageCount != source.PageCount) throw new UserOperationException("A vízjeles PDF ellenőrzése sikertelen.");
        progress(99);
        return new DocumentResult(1);
    }

    private static PdfDocument OpenSource(Stream stream)
    {
        // Only PdfReaderException is turned into a user-facing message; other exceptions propagate
        // unchanged.
        try { return PdfReader.Open(stream, PdfDocumentOpenMode.Import); }
        catch (PdfReaderException) { throw new UserOperationException("A PDF sérült, titkosított vagy nem támogatott."); }
    }
}
