using System.Globalization;
using System.Security.Cryptography;
using Belsarel.Rentalor.Core;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Belsarel.Rentalor.Pdf;

/// <summary>
/// The pdf.studio composer: builds one PDF from the pages a PdfStudioPlan lists, each taken from a source named
/// by its SHA-256, turned by RotationDegrees, cut by Crop, with its annotations and the plan's numbering drawn
/// on the page as it is shown. Content edits are not done here (the editable studio applies them first).
/// </summary>
public sealed class PdfStudioProcessor : IDocumentProcessor
{
    public bool CanProcess(string toolId) => toolId is "pdf.studio" or "pdf.edit";

    public bool ProducesDirectory(string toolId) => false;

    public async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput,
        PdfOptions options, Action<double> progress, CancellationToken token)
    {
        if (!CanProcess(toolId) || options.StudioPlan is not { } plan || sourcePaths.Count == 0 || sourcePaths.Count != plan.SourceSha256s.Count)
            throw new UserOperationException("A PDF-művelet forrásai és oldalterve nem egyeznek.");
        if (plan.Pages.Count is < 1 or > 2000 || plan.ContentEdits.Count != 0)
            throw new UserOperationException("Az oldalterv 1–2000 oldalt tartalmazhat, tartalmi szerkesztés nélkül.");
        if (plan.Numbering is { Start: < 1 or > 1_000_000 })
            throw new UserOperationException("A kezdő oldalszám 1 és 1000000 között lehet.");
        var leases = new List<PdfStudioSourceLease>();
        var documents = new List<PdfDocument>();
        try
        {
            long totalBytes = 0;
            for (var index = 0; index < sourcePaths.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var lease = new PdfStudioSourceLease(sourcePaths[index], false);
                leases.Add(lease);
                totalBytes += lease.Stream.Length;
                if (lease.Stream.Length <= 0 || totalBytes > 200L * 1024 * 1024)
                    throw new UserOperationException("A bemeneti PDF-ek összmérete legfeljebb 200 MB lehet.");
                // The hash is taken from the leased stream, so the pages read below are the bytes the plan names.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(lease.Stream, token).ConfigureAwait(false));
                if (!hash.Equals(plan.SourceSha256s[index], StringComparison.OrdinalIgnoreCase))
                    throw new UserOperationException("Az egyik forrás-PDF megváltozott a betöltés óta. Töltsd be újra.");
                lease.Stream.Position = 0;
                var document = PdfReader.Open(lease.Stream, PdfDocumentOpenMode.Import);
                documents.Add(document);
                ValidateSource(document);
                progress(20.0 * (index + 1) / sourcePaths.Count);
            }
            foreach (var page in plan.Pages)
            {
                if (page.SourceIndex < 0 || page.SourceIndex >= documents.Count ||
                    page.PageIndex < 0 || page.PageIndex >= documents[page.SourceIndex].PageCount)
                    throw new UserOperationException("A PDF-oldalterv nem létező oldalra hivatkozik.");
                if (page.RotationDegrees % 90 != 0)
                    throw new UserOperationException("A forgatás 90 fok többszöröse lehet.");
                if (page.Crop is { } crop && new[] { crop.Left, crop.Top, crop.Right, crop.Bottom }.Any(value => !double.IsFinite(value) || value < 0))
                    throw new UserOperationException("A levágandó margók nem lehetnek negatívak.");
                if (page.Annotations.Any(note => note.Text is { Length: > 1000 }))
                    throw new UserOperationException("Egy megjegyzés legfeljebb 1000 karakteres lehet.");
            }

            using var output = new PdfDocument();
            // As with the stamps: a character the font has no glyph for stops the job instead of drawing a box.
            output.RenderEvents.RenderTextEvent += (_, args) =>
            {
                if (args.CodePointGlyphIndexPairs.Any(pair => pair.GlyphIndex == 0))
                    throw new UserOperationException("A megjegyzés nem támogatott karaktert tartalmaz. Válassz a Segoe UI betűtípussal megjeleníthető szöveget.");
            };
            for (var index = 0; index < plan.Pages.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var planned = plan.Pages[index];
                var page = output.AddPage(documents[planned.SourceIndex].Pages[planned.PageIndex]);
                page.Rotate = ((page.Rotate + planned.RotationDegrees) % 360 + 360) % 360;
                if (planned.Crop is { } crop) CropVisible(page, crop);
                if (planned.Annotations.Count != 0 || plan.Numbering is not null)
                    Draw(page, planned.Annotations, plan.Numbering is { } numbering ? numbering.Start + index : null);
                progress(20 + 70.0 * (index + 1) / plan.Pages.Count);
            }
            PdfSharpProcessor.SaveAndValidate(output, temporaryOutput, plan.Pages.Count, token);
            progress(99);
            return new DocumentResult(1);
        }
        catch (PdfReaderException) { throw new UserOperationException("A PDF sérült, titkosított vagy nem támogatott. Válassz érvényes, titkosítás nélküli PDF-et."); }
        finally { foreach (var item in documents) item.Dispose(); foreach (var item in leases) item.Dispose(); }
    }

    /// <summary>
    /// The PDF checks of the other tools, except that page annotations may stay: the studio copies them with their
    /// pages, and its callers count them (OCR layer) or draw them (studio rendering). A studio page source
    /// (requireExactlyOnePage) holds one page; allowEncrypted leaves the encryption check to the caller.
    /// </summary>
    public static void ValidateSource(PdfDocument document, bool allowEncrypted = false, bool requireExactlyOnePage = false)
    {
        PdfSharpProcessor.ValidateSource(document, allowEncrypted, allowAnnotations: true);
        if (requireExactlyOnePage && document.PageCount != 1)
            throw new UserOperationException("Az oldalforrásnak pontosan egy oldalt kell tartalmaznia.");
    }

    /// <summary>The page as it is shown: its visible box (CropBox within MediaBox) and /Rotate.</summary>
    public static PdfStudioPageGeometry ReadPageGeometry(PdfPage page)
    {
        var media = page.MediaBox;
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : media;
        double left = Math.Max(Math.Min(box.X1, box.X2), Math.Min(media.X1, media.X2)),
            bottom = Math.Max(Math.Min(box.Y1, box.Y2), Math.Min(media.Y1, media.Y2)),
            right = Math.Min(Math.Max(box.X1, box.X2), Math.Max(media.X1, media.X2)),
            top = Math.Min(Math.Max(box.Y1, box.Y2), Math.Max(media.Y1, media.Y2));
        var rotation = (page.Rotate % 360 + 360) % 360;
        if (rotation % 90 != 0 || !(right - left >= 1 && top - bottom >= 1) || !double.IsFinite(right - left) || !double.IsFinite(top - bottom))
            throw new UserOperationException("A PDF-oldal kerete vagy forgatása érvénytelen.");
        return rotation is 90 or 270
            ? new PdfStudioPageGeometry(top - bottom, right - left, rotation, left, bottom, right, top)
            : new PdfStudioPageGeometry(right - left, top - bottom, rotation, left, bottom, right, top);
    }

    /// <summary>
    /// Maps points of the page as shown (origin top-left, y down, Width × Height) to the XGraphics space of the
    /// unrotated page, whose y axis runs down from pageHeight (the MediaBox height).
    /// </summary>
    public static XMatrix VisibleToGraphics(PdfStudioPageGeometry geometry, double pageHeight) => geometry.RotationDegrees switch
    {
        90 => new XMatrix(0, -1, 1, 0, geometry.CropLeft, pageHeight - geometry.CropBottom),
        180 => new XMatrix(-1, 0, 0, -1, geometry.CropRight, pageHeight - geometry.CropBottom),
        270 => new XMatrix(0, 1, -1, 0, geometry.CropRight, pageHeight - geometry.CropTop),
        _ => new XMatrix(1, 0, 0, 1, geometry.CropLeft, pageHeight - geometry.CropTop),
    };

    private static void CropVisible(PdfPage page, PdfPageCrop crop)
    {
        var geometry = ReadPageGeometry(page);
        // Clockwise from the top as shown; the unrotated edge i is shown at position i + rotation / 90.
        double[] shown = [crop.Top, crop.Right, crop.Bottom, crop.Left];
        var turns = geometry.RotationDegrees / 90;
        double top = geometry.CropTop - shown[turns % 4], right = geometry.CropRight - shown[(1 + turns) % 4],
            bottom = geometry.CropBottom + shown[(2 + turns) % 4], left = geometry.CropLeft + shown[(3 + turns) % 4];
        if (right - left < 1 || top - bottom < 1)
            throw new UserOperationException("A margók levágása után legalább 1 × 1 pont méretű látható oldalnak kell maradnia.");
        page.CropBox = new PdfRectangle(new XPoint(left, bottom), new XPoint(right, top));
    }

    private static void Draw(PdfPage page, IReadOnlyList<PdfStudioAnnotation> annotations, int? number)
    {
        StampFont.EnsureRegistered();
        var geometry = ReadPageGeometry(page);
        using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
        graphics.MultiplyTransform(VisibleToGraphics(geometry, page.Height.Point));
        var font = new XFont(StampFont.Family, 10, XFontStyleEx.Regular);
        foreach (var note in annotations)
        {
            if (!(note.Left >= 0 && note.Top >= 0 && note.Width >= 1 && note.Height >= 1 &&
                  note.Left + note.Width <= geometry.Width + 0.01 && note.Top + note.Height <= geometry.Height + 0.01))
                throw new UserOperationException("A megjegyzésnek a látható oldalon belül kell lennie.");
            var area = new XRect(note.Left, note.Top, note.Width, note.Height);
            if (string.IsNullOrEmpty(note.Text))
            {
                graphics.DrawRectangle(new XSolidBrush(XColor.FromArgb(96, 255, 230, 0)), area);
                continue;
            }
            graphics.DrawRectangle(new XPen(XColor.FromArgb(200, 170, 0), 0.75), new XSolidBrush(XColor.FromArgb(255, 247, 170)), area);
            area.Inflate(-3, -3);
            if (area.Width > 0 && area.Height > 0)
                new XTextFormatter(graphics).DrawString(note.Text, font, XBrushes.Black, area, XStringFormats.TopLeft);
        }
        if (number is { } value)
            graphics.DrawString(value.ToString(CultureInfo.InvariantCulture), font, XBrushes.Black,
                new XRect(0, geometry.Height - 28, geometry.Width, 18), XStringFormats.Center);
    }
}
