/*
 * Turns one PDF into an image-only PDF/A copy. The source is checked for file size, page count and
 * usable page boxes, and the visible size of each page is recorded. Each page is then rendered to
 * PNG at 150 dpi in a scratch folder next to the output, and every image is drawn as a full-page
 * artifact onto a page of the recorded size. The saved file is reopened to check its page count
 * and that it is unencrypted. The scratch folder is removed in every case.
 */
namespace Belsarel.Rentalor.Rendering;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using System.Windows.Media.Imaging;

public sealed class PdfArchiveProcessor : IDocumentProcessor
{
    public bool CanProcess(string toolId) => toolId == "pdf.archive";
    public bool ProducesDirectory(string toolId) => false;
    public async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput, PdfOptions options, Action<double> progress, CancellationToken token)
    {
        if (!CanProcess(toolId) || sourcePaths.Count != 1) throw new UserOperationException("Az archiváláshoz egy PDF szükséges.");
        token.ThrowIfCancellationRequested();
        using var sourceStream = new FileStream(sourcePaths[0], FileMode.Open, FileAccess.Read, FileShare.Read);
        // An empty file is rejected before parsing, as is any file over 200 MB (209,715,200
        // bytes).
        if (sourceStream.Length <= 0 || sourceStream.Length > 200 * 1024 * 1024) throw new UserOperationException("A PDF mérete legfeljebb 200 MB lehet.");
        using var source = PdfReader.Open(sourceStream, PdfDocumentOpenMode.Import);
        PdfSharpProcessor.ValidateSource(source, false);
        if (source.PageCount > 100) throw new UserOperationException("Egy archív PDF legfeljebb 100 oldalas lehet.");
        var dimensions = new List<(double Width, double Height)>();
        foreach (var page in source.Pages)
        {
            token.ThrowIfCancellationRequested();
            // A UserUnit entry changes the size of a unit, and an angle that is not a multiple of
            // 90 cannot be handled by swapping width and height. Either would make the recorded
            // sizes wrong.
            if (page.Elements.ContainsKey("/UserUnit") || page.Rotate % 90 != 0) throw new UserOperationException("Egyedi oldalegység vagy nem szabványos forgatás nem támogatott az archiválásnál.");
            var media = page.MediaBox;
            var crop = page.Elements.ContainsKey("/CropBox") ? page.CropBox : media;
            // The visible area is where MediaBox and CropBox overlap. With media 0..612 and crop
            // 36..576, the width is 540. Boxes that do not overlap give a negative size, which the
            // next check rejects.
            var width = Math.Min(media.X2, crop.X2) - Math.Max(media.X1, crop.X1);
            var height = Math.Min(media.Y2, crop.Y2) - Math.Max(media.Y1, crop.Y1);
            if (!double.IsFinite(width) || !double.IsFinite(height) || width < 3 || height < 3 || width > 14_400 || height > 14_400) throw new UserOperationException("A PDF látható oldalkeretének mérete érvénytelen.");
            // Rotate 90, 270 or -90 swaps the two values, so a 612×792 page rotated 90 becomes a
            // 792×612 landscape page, matching how it is displayed.
            if (Math.Abs(page.Rotate % 180) == 90) (width, height) = (height, width);
            dimensions.Add((width, height));
        }
        // The folder sits beside the output and uses the ".archive-" prefix, which the cleanup in
        // the finally block is given.
        var rasterDirectory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(temporaryOutput))!, ".archive-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(rasterDirectory);
        try
        {
            // The renderer's progress is scaled into 0–65. Drawing pages covers 65–90, and
            // verification reports 99.
            await new PdfiumPdfRenderer().RenderAsync(sourcePaths[0], rasterDirectory, new PdfRasterOptions { Dpi = 150, Format = ImageOutputFormat.Png }, p => progress(p * 0.65), token).ConfigureAwait(false);
            using var output = new PdfSharp.Pdf.PdfDocument();
            output.SetPdfA();
            // SetPdfA also makes the document PDF/UA, which refuses drawing outside the structure; the page
            // images are drawn as artifacts.
            var structure = PdfSharp.UniversalAccessibility.UAManager.ForDocument(output).StructureBuilder;
            for (var index = 0; index < dimensions.Count; ++index)
            {
                token.ThrowIfCancellationRequested();
                // Page index 0 reads oldal_0001.png. If a file is missing, the open throws and the
                // whole run ends.
                using var imageStream = File.OpenRead(Path.Combine(rasterDirectory, $"oldal_{index + 1:D4}.png"));
                var frame = BitmapDecoder.Create(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                // Converting to Rgb24 removes any alpha channel, so the embedded image has no
                // transparency.
                var converted = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Rgb24, null, 0.0);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(converted));
                using var pngStream = new MemoryStream();
                encoder.Save(pngStream);
                pngStream.Position = 0;
                using var xImage = XImage.FromStream(pngStream);
                var page = output.AddPage();
                page.Width = XUnit.FromPoint(dimensions[index].Width);
                page.Height = XUnit.FromPoint(dimensions[index].Height);
                using var graphics = XGraphics.FromPdfPage(page);
                structure.BeginArtifact();
                // The image is stretched to the page's point size, whatever its pixel dimensions.
                graphics.DrawImage(xImage, 0, 0, page.Width.Point, page.Height.Point);
                structure.End();
                // With 4 pages, finishing the second page reports 65 + 12.5 = 77.5.
                progress(65 + 25.0 * (index + 1) / dimensions.Count);
            }
            token.ThrowIfCancellationRequested();
            // CreateNew fails if the output file already exists. Flush(true) writes the data
            // through to disk before the file is reopened.
            using (var outputStream = new FileStream(temporaryOutput, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            { output.Save(outputStream, false); outputStream.Flush(true); }
            token.ThrowIfCancellationRequested();
            using var verification = PdfReader.Open(temporaryOutput, PdfDocumentOpenMode.Import);
            if (verification.PageCount != dimensions.Count || verification.SecuritySettings.IsEncrypted) throw new UserOperationException("Az archív PDF szerkezeti ellenőrzése sikertelen.");
            progress(99);
            return new DocumentResult(1);
        }
        finally { await TemporaryDirectoryCleanup.TryDeleteAsync(rasterDirectory, Path.GetDirectoryName(Path.GetFullPath(temporaryOutput))!, ".archive-").ConfigureAwait(false); }
    }
}
