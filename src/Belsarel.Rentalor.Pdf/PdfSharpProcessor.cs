/*
 * A PDF tool engine built on PDFsharp that turns a tool id, one or more source files and a set of
 * options into a new PDF, or into a directory of PDFs for splitting. ProcessAsync checks the
 * options and the input size first. It hands split and compression to PdfPreservingOperations.
 * Every other tool opens the sources in import mode, checks them with ValidateSource and copies
 * pages into a fresh document, where a tool may crop, stamp, rotate, re-deflate or encrypt them.
 * SaveAndValidate then writes the result and reopens it to confirm the page count. Progress runs
 * from 0 to 20 while files open, from 20 to 75 across page work, and ends at 95.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Events;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Pdf;

/// <summary>
/// Advertises and runs PDF tools through three engine interfaces. It has no instance state, so one
/// instance can serve any number of calls.
/// </summary>
public sealed class PdfSharpProcessor() : IDocumentProcessor, IPdfEngine, IToolEngine
{
    /// <summary>
    /// Passes straight through to PdfMetadataService; the engine adds no checks of its own here.
    /// </summary>
    public static PdfMetadata ReadMetadata(string sourcePath)
    {
        return PdfMetadataService.ReadMetadata(sourcePath);
    }


    /// <summary>
    /// The tool ids listed here are the only ones CanProcess accepts, so a new tool must be added
    /// to this list as well as to the branches of ProcessAsync.
    /// </summary>
    public EngineCapability Capability { get; } = new(
        "pdfsharp", "PDFsharp",
    [
        "pdf.remove_blank", "pdf.metadata", "pdf.clean_metadata", "pdf.protect", "pdf.unprotect",
        "pdf.reorder", "pdf.normalize", "pdf.crop",
        "pdf.compress", "pdf.compress_target", "pdf.merge", "pdf.split", "pdf.rotate", "pdf.extract", "pdf.delete", "pdf.copy",
        "pdf.number", "pdf.watermark"
    ]);

    /// <summary>
    /// Reports the engine as always available; the only way this call fails is an already-cancelled
    /// token.
    /// </summary>
    public Task<EngineAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new EngineAvailability(true, "6.2.4", null));
    }


    public bool CanProcess(string toolId) => Capability.Operations.Contains(toolId);

    /// <summary>
    /// For split, temporaryOutput is a directory path, and part files are created inside it.
    /// </summary>
    public bool ProducesDirectory(string toolId) => toolId == "pdf.split";

    /// <summary>
    /// Validation throws UserOperationException before any file is opened. Opened documents and
    /// streams are collected in two lists so that the finally block can dispose all of them,
    /// including when a loop stops part way through.
    /// </summary>
    public async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput,
        PdfOptions options, Action<double> progress, CancellationToken cancellationToken)
    {
        if (!CanProcess(toolId)) throw new UserOperationException("Ismeretlen PDF-művelet.");
        // These three tools are delegated whole. Only reader failures are turned into a
        // user-facing message here.
        if (toolId is "pdf.split" or "pdf.compress" or "pdf.compress_target")
        {
            try { return await PdfPreservingOperations.ProcessAsync(toolId, sourcePaths, temporaryOutput,
                options, progress, cancellationToken); }
            catch (PdfReaderException) { throw new UserOperationException("A PDF sérült, titkosított vagy nem támogatott. Válassz érvényes, titkosítás nélküli PDF-et."); }
        }
        if (toolId == "pdf.metadata")
        {
            // All four metadata fields must be non-null, at most 512 characters, and free of
            // control characters; an empty string passes.
            var values = new[] { options.MetadataTitle, options.MetadataAuthor, options.MetadataSubject, options.MetadataKeywords };
            if (values.Any(value => value is null || value.Length > 512 || value.Any(char.IsControl)))
                throw new UserOperationException("A metaadatmezők legfeljebb 512 karakteresek lehetnek, vezérlőkarakter nélkül.");
        }
        if (toolId is "pdf.protect" or "pdf.unprotect")
        {
            // Protecting needs at least 8 characters, while unprotecting accepts any password of 1
            // character or more.
            var minimum = toolId == "pdf.protect" ? 8 : 1;
            if (string.IsNullOrEmpty(options.Password) || options.Password.Length < minimum ||
                options.Password.Length > 128 || options.Password.Any(char.IsControl))
                throw new UserOperationException($"A jelszó {minimum}–128 karakteres legyen, vezérlőkarakter nélkül.");
            // Character count and UTF-8 byte count differ. For example, 64 two-byte characters
            // pass the 128-character limit but come to 128 bytes, so they are rejected here.
            if (toolId == "pdf.protect" && Encoding.UTF8.GetByteCount(options.Password) > 127)
                throw new UserOperationException("Az AES-256 PDF-jelszó legfeljebb 127 UTF-8 bájt lehet. Válassz rövidebb jelszót.");
        }
        // Enum.IsDefined rejects orientation values cast from integers that match no named member.
        if (toolId == "pdf.normalize" &&
            (!Enum.IsDefined(options.ImageOrientation) || options.ImageMarginMm is < 0 or > 50))
            throw new UserOperationException("Érvényes A4-tájolás és 0–50 mm közötti margó szükséges.");
        if (toolId == "pdf.crop" &&
            new[] { options.CropLeftMm, options.CropTopMm, options.CropRightMm, options.CropBottomMm }
                .Any(mm => mm is < 0 or > 200))
            throw new UserOperationException("A levágandó margók 0 és 200 mm között lehetnek.");
        // The accepted target range is 1,024 to 209,715,200 bytes, inclusive.
        if (toolId == "pdf.compress_target" && options.TargetSizeBytes is < 1024 or > 200L * 1024 * 1024)
            throw new UserOperationException("A célméret 1 KB és 200 MB között lehet.");
        if (toolId == "pdf.number" && options.NumberStart is < 1 or > 1_000_000)
            throw new UserOperationException("A kezdő oldalszám 1 és 1000000 között lehet.");
        if (toolId == "pdf.watermark" &&
            (string.IsNullOrWhiteSpace(options.WatermarkText) || options.WatermarkText.Length > 100 ||
             options.WatermarkText.Any(char.IsControl)))
            throw new UserOperationException("A vízjel 1–100 karakteres, egysoros szöveg legyen.");
        // This check runs for every tool, so every request must carry 90, 180 or 270 even when
        // nothing is rotated.
        if (options.Rotation is not (90 or 180 or 270))
            throw new UserOperationException("A forgatás 90, 180 vagy 270 fok lehet.");
        // Merge needs two or more sources; every other tool needs exactly one.
        if (sourcePaths.Count == 0 || (toolId == "pdf.merge" ? sourcePaths.Count < 2 : sourcePaths.Count != 1))
            throw new UserOperationException("Az összefűzéshez legalább két, a többi művelethez egy PDF szükséges.");
        if (sourcePaths.Count > 2000) throw new UserOperationException("Egy feladatban legfeljebb 2000 PDF dolgozható fel.");
        // This first pass reads only file lengths, so an oversized set is refused before any
        // stream is opened. The checked addition throws on long overflow instead of wrapping.
        long totalSourceBytes = 0;
        // Check each file's length before opening any of them.
        foreach (var source in sourcePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            totalSourceBytes = checked(totalSourceBytes + new FileInfo(source).Length);
            if (totalSourceBytes > 200L * 1024 * 1024)
                throw new UserOperationException("A bemeneti PDF-ek összmérete legfeljebb 200 MB lehet.");
        }
        var documents = new List<PdfDocument>();
        var sources = new List<FileStream>();
        try
        {
            var sourcePages = 0;
            // The total is counted again from each open stream's own length, so the limit applies
            // to the bytes actually read.
            totalSourceBytes = 0;
            foreach (var source in sourcePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // FileShare.Read lets other readers in but blocks writers while the stream stays
                // open.
                var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                sources.Add(sourceStream);
                totalSourceBytes += sourceStream.Length;
                if (totalSourceBytes > 200L * 1024 * 1024)
                    throw new UserOperationException("A bemeneti PDF-ek összmérete legfeljebb 200 MB lehet.");
                // The password is passed only for unprotect; every other tool opens the source
                // without one.
                var document = toolId == "pdf.unprotect"
                    ? PdfReader.Open(sourceStream, options.Password, PdfDocumentOpenMode.Import)
                    : PdfReader.Open(sourceStream, PdfDocumentOpenMode.Import);
                documents.Add(document);
                sourcePages += document.PageCount;
                // The page limit is cumulative across sources, so a merge stops at the first file
                // that pushes the total past 2000.
                if (sourcePages > 2000)
                    throw new UserOperationException("Egy feladatban legfeljebb 2000 PDF-oldal dolgozható fel.");
                // Encrypted sources are accepted only when unprotecting.
                ValidateSource(document, toolId == "pdf.unprotect");
                // Opening progress scales with the file count, for example 2 of 4 files reports
                // 10.
                progress(20.0 * documents.Count / sourcePaths.Count);
            }
            // Embedded metadata is removed from the single source before its pages are copied into
            // the output.
            if (toolId is "pdf.metadata" or "pdf.clean_metadata") PdfMetadataService.RemoveEmbeddedMetadata(documents[0], cancellationToken);

            // The source already fits the target size: copy it unchanged.
            if (toolId == "pdf.compress_target" && totalSourceBytes <= options.TargetSizeBytes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The reader has already advanced the stream, so it is rewound before the raw
                // bytes are copied.
                sources[0].Position = 0;
                using var destination = new FileStream(temporaryOutput, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await sources[0].CopyToAsync(destination, cancellationToken);
                destination.Flush(true);
                cancellationToken.ThrowIfCancellationRequested();
                return new DocumentResult(1);
            }

            // For every tool except merge this is the page count of the one source.
            var pageCount = documents.Sum(document => document.PageCount);
            if (toolId == "pdf.normalize")
            {
                using var output = new PdfDocument();
                // One form is reused for every page of the source.
                sources[0].Position = 0;
                using var sourceForm = XPdfForm.FromStream(sources[0]);
                for (var index = 0; index < pageCount; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var sourcePage = documents[0].Pages[index];
                    ValidateNormalizePage(sourcePage);
                    // XPdfForm page numbers start at 1, while the Pages collection starts at 0.
                    sourceForm.PageNumber = index + 1;

                    var a4Page = output.AddPage();
                    a4Page.Size = PageSize.A4;

                    // Determine effective orientation: explicit choice or aspect-ratio detection.
                    var landscape = options.ImageOrientation == PdfImageOrientation.Landscape
                                    || (options.ImageOrientation == PdfImageOrientation.Auto
                                        && sourcePage.Width.Point > sourcePage.Height.Point);
                    a4Page.Orientation = landscape ? PageOrientation.Landscape : PageOrientation.Portrait;

                    // Converts millimetres to points; for example, 10 mm gives about 28.35 pt.
                    var targetMargin = options.ImageMarginMm * 72.0 / 25.4;
                    // The scale fits the page inside A4 minus the margin on both axes, and may
                    // enlarge as well as shrink. For example, a 612×792 page on portrait A4
                    // (595.28×841.89) with no margin gives min(0.9727, 1.063) = 0.9727.
                    var scale = Math.Min((a4Page.Width.Point - 2 * targetMargin) / sourcePage.Width.Point, (a4Page.Height.Point - 2 * targetMargin) / sourcePage.Height.Point);
                    var width = sourcePage.Width.Point * scale;
                    var height = sourcePage.Height.Point * scale;
                    using var graphics = XGraphics.FromPdfPage(a4Page);
                    // Centring: in that example the drawn height is about 770.4, so the page is
                    // placed about 35.7 pt from the top.
                    graphics.DrawImage(sourceForm, (a4Page.Width.Point - width) / 2, (a4Page.Height.Point - height) / 2, width, height);
                    progress(20 + 55.0 * (index + 1) / pageCount);
                }
                // One output page per source page is expected, so the source page count is the
                // check value.
                SaveAndValidate(output, temporaryOutput, pageCount, cancellationToken);
                progress(95);
                return new DocumentResult(1);
            }

            var processed = 0;
            if (toolId == "pdf.split")
            {
                // Each part is an array of zero-based page indices into the single source.
                var parts = PdfPageSelection.Split(options, pageCount);
                // totalPages counts pages across all parts, so progress advances per page rather
                // than per part.
                var totalPages = parts.Sum(part => part.Length);
                for (var partIndex = 0; partIndex < parts.Count; partIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var part = new PdfDocument();
                    foreach (var index in parts[partIndex])
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        part.AddPage(documents[0].Pages[index]);
                        progress(20.0 + 55.0 * ++processed / totalPages);
                    }
                    // Part numbers are 1-based and zero-padded to four digits, for example
                    // oldal_0001.pdf for the first part.
                    var name = options.SplitMode == PdfSplitMode.EveryPage
                        ? $"oldal_{partIndex + 1:D4}.pdf"
                        : $"resz_{partIndex + 1:D4}.pdf";
                    SaveAndValidate(part, Path.Combine(temporaryOutput, name), parts[partIndex].Length, cancellationToken);
                }
                return new DocumentResult(parts.Count);
            }

            using (var output = new PdfDocument())
            {
                // Reject stamp text containing glyphs the stamp font cannot render.
                if (toolId is "pdf.number" or "pdf.watermark")
                    output.RenderEvents.RenderTextEvent += (_, args) =>
                    {
                        if (args.CodePointGlyphIndexPairs.Any(pair => pair.GlyphIndex == 0))
                            throw new UserOperationException("A vízjel nem támogatott karaktert tartalmaz. Válassz a Segoe UI betűtípussal megjeleníthető szöveget.");
                    };
                if (toolId is "pdf.merge")
                {
                    foreach (var source in documents)
                        foreach (PdfPage page in source.Pages)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // AddPage with a page from another document imports a copy into
                            // output; the source document is left unchanged.
                            output.AddPage(page);
                            progress(20.0 + 55.0 * ++processed / pageCount);
                        }
                }
                else
                {
                    // The tools listed keep every page in order. The rest read the user's page
                    // selection, and rotate passes true as the third argument to Parse.
                    var indices = toolId is "pdf.metadata" or "pdf.compress" or "pdf.clean_metadata" or "pdf.protect" or "pdf.unprotect" or "pdf.watermark" or "pdf.crop" or "pdf.number" or "pdf.compress_target"
                        ? Enumerable.Range(0, pageCount).ToArray()
                        : PdfPageSelection.Parse(options.Pages, pageCount, toolId == "pdf.rotate");
                    var selectedSet = indices.ToHashSet();
                    // For reorder, the number of indices must equal the page count.
                    if (toolId == "pdf.reorder" && indices.Length != pageCount)
                        throw new UserOperationException("Az új sorrendnek minden oldalt pontosan egyszer kell tartalmaznia.");
                    // With 4 pages and the selection {1}: extract gives [1], delete and
                    // remove_blank give [0,2,3], copy gives [0,1,1,2,3], and every other tool
                    // gives [0,1,2,3].
                    var outputIndices = toolId switch
                    {
                        "pdf.extract" or "pdf.reorder" => indices,
                        "pdf.delete" or "pdf.remove_blank" => Enumerable.Range(0, pageCount).Where(i => !selectedSet.Contains(i)).ToArray(),
                        "pdf.copy" => Enumerable.Range(0, pageCount).SelectMany(i => selectedSet.Contains(i) ? new[] { i, i } : new[] { i }).ToArray(),
                        _ => Enumerable.Range(0, pageCount).ToArray()
                    };
                    if (outputIndices.Length == 0) throw new UserOperationException("Nem törölhető minden oldal. Legalább egy oldal maradjon a PDF-ben.");
                    // Copy can double the page count, so the output is capped on its own, apart
                    // from the input limit.
                    if (outputIndices.Length > 2000) throw new UserOperationException("A kimenet legfeljebb 2000 PDF-oldalt tartalmazhat.");
                    foreach (var index in outputIndices)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var sourcePage = documents[0].Pages[index];
                        if (toolId is "pdf.number" or "pdf.watermark") ValidateStampPage(sourcePage);
                        // Cropping and stamping work on the imported page returned here, never on
                        // the source page.
                        var page = output.AddPage(sourcePage);
                        if (toolId is "pdf.crop") CropPage(page, options);
                        // index is the source page index, so with a start of 5 the first source
                        // page is labelled 5, wherever it ends up in the output.
                        if (toolId is "pdf.number" or "pdf.watermark") Stamp(page, toolId, options, index);
                        // Rotate only the requested pages in the result.
                        if (toolId is "pdf.rotate" && selectedSet.Contains(index))
                            page.Rotate = ((sourcePage.Rotate + options.Rotation) % 360 + 360) % 360;
                        progress(20.0 + 55.0 * ++processed / outputIndices.Length);
                    }
                }
                // Re-deflate content streams that are uncompressed or plainly Flate-encoded.
                if (toolId is "pdf.compress" or "pdf.compress_target") OptimizeContentStreams(output, cancellationToken);
                if (toolId == "pdf.metadata")
                {
                    // These values go into the document information dictionary after the embedded
                    // metadata was removed from the source.
                    output.Info.Title = options.MetadataTitle;
                    output.Info.Author = options.MetadataAuthor;
                    output.Info.Subject = options.MetadataSubject;
                    output.Info.Keywords = options.MetadataKeywords;
                }
                if (toolId == "pdf.protect")
                {
                    // Version 5 of the standard security handler uses AES-256, which matches the
                    // 127-byte password limit checked earlier.
                    output.SecurityHandler.SetEncryptionToV5(true);
                    output.SecuritySettings.UserPassword = options.Password;
                    // The owner password is 32 random bytes written as 64 hex characters; it is
                    // never returned or stored.
                    output.SecuritySettings.OwnerPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                }
                // The user password is passed on so that the reopen check can decrypt the file
                // just written.
                SaveAndValidate(output, temporaryOutput, output.PageCount, cancellationToken, toolId == "pdf.protect" ? options.Password : null);
                if (toolId is "pdf.compress" or "pdf.compress_target")
                {
                    // Only succeed when the optimized result is strictly smaller.
                    var optimizedSize = new FileInfo(temporaryOutput).Length;
                    if (toolId == "pdf.compress_target" && optimizedSize > options.TargetSizeBytes)
                        throw new UserOperationException("A megadott célméret veszteségmentes tömörítéssel nem érhető el. Válassz nagyobb célméretet; képromlást okozó újrakódolást nem végzünk.");
                    // The comparison is with the bytes read from the source; an equal size also
                    // counts as failure.
                    if (optimizedSize >= totalSourceBytes) throw new UserOperationException("A PDF ezzel a veszteségmentes módszerrel nem lett kisebb. Új fájl nem készült.");
                }
            }
            progress(95);
            return new DocumentResult(1);
        }
        catch (PdfReaderException) { throw new UserOperationException(toolId == "pdf.unprotect" ? "A PDF nem nyitható meg a megadott jelszóval, sérült vagy nem támogatott." : "A PDF sérült, titkosított vagy nem támogatott. Válassz érvényes, titkosítás nélküli PDF-et."); }
        finally { foreach (var item in documents) item.Dispose(); foreach (var item in sources) item.Dispose(); }
    }

    /// <summary>
    /// Accepts only pages whose origin is 0,0 and that have no rotation and no UserUnit. A crop
    /// box, if present, must equal the media box, and the size must be finite and positive, because
    /// the A4 scale uses page Width and Height as the drawn size.
    /// </summary>
    private static void ValidateNormalizePage(PdfPage page)
    {
        var media = page.MediaBox;
        if (page.Rotate != 0 || media.X1 != 0 || media.Y1 != 0 ||
            page.Elements.ContainsKey("/UserUnit") ||
            (page.Elements.ContainsKey("/CropBox") && !page.CropBox.Equals(media)) ||
            !double.IsFinite(page.Width.Point) || !double.IsFinite(page.Height.Point) ||
            page.Width.Point <= 0 || page.Height.Point <= 0)
            throw new UserOperationException("Az A4-egységesítéshez forgatás nélküli, nem vágott, szabványos koordinátájú PDF-oldalak szükségesek.");
    }

    /// <summary>
    /// Moves each edge of the current visible box inward by its margin. Because it starts from any
    /// existing crop box, cropping an already cropped page adds to the earlier cut.
    /// </summary>
    private static void CropPage(PdfPage page, PdfOptions options)
    {
        const double PointsPerMm = 72.0 / 25.4;
        var media = page.MediaBox;
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : media;
        // Only unrotated pages with a finite crop box inside the media box are supported.
        if (page.Rotate != 0 || page.Elements.ContainsKey("/UserUnit") ||
            new[] { box.X1, box.X2, box.Y1, box.Y2 }.Any(value => !double.IsFinite(value)) ||
            box.X1 < media.X1 || box.Y1 < media.Y1 || box.X2 > media.X2 || box.Y2 > media.Y2)
            throw new UserOperationException("A margóvágáshoz forgatás nélküli, érvényes oldalkeretű PDF szükséges.");
        // For example, a box from 0 to 595 with a 10 mm left and right margin gives left 28.35 and
        // right 566.65.
        var left = box.X1 + options.CropLeftMm * PointsPerMm;
        var bottom = box.Y1 + options.CropBottomMm * PointsPerMm;
        var right = box.X2 - options.CropRightMm * PointsPerMm;
        var top = box.Y2 - options.CropTopMm * PointsPerMm;
        // At least 1 pt must remain in each direction after the margins are taken off.
        if (right - left < 1 || top - bottom < 1)
            throw new UserOperationException("A margók levágása után legalább 1 × 1 pont méretű látható oldalnak kell maradnia.");
        page.CropBox = new PdfRectangle(new XPoint(left, bottom), new XPoint(right, top));
    }

    /// <summary>
    /// Sets the document to write compressed content streams, then re-deflates each page content
    /// stream at best compression. It returns true if at least one stream was replaced by a shorter
    /// encoding.
    /// </summary>
    internal static bool OptimizeContentStreams(PdfDocument document, CancellationToken token)
    {
        document.Options.CompressContentStreams = true;
        document.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
        long decodedTotalBytes = 0;
        var changed = false;
        // Process each content stream dictionary only once.
        var processedArrayDictionaries = new HashSet<PdfDictionary>();
        foreach (PdfPage page in document.Pages)
        {
            for (var elementIndex = 0; elementIndex < page.Contents.Elements.Count; elementIndex++)
            {
                token.ThrowIfCancellationRequested();
                var stream = page.Contents.Elements.GetDictionary(elementIndex);
                // Streams with decode parameters are left as they are, since re-encoding them here
                // would drop those parameters.
                if (stream?.Stream is null || !processedArrayDictionaries.Add(stream) || stream.Elements.ContainsKey("/DecodeParms"))
                    continue;
                var filter = stream.Elements["/Filter"];
                // Only streams with no filter or a single /FlateDecode name go on; filter arrays
                // and indirect filter values fail the cast and are skipped.
                if (filter is not null && (filter as PdfName)?.Value != "/FlateDecode")
                    continue;
                var encoded = stream.Stream.Value;
                byte[] decoded;
                if (filter is null)
                {
                    // An unfiltered stream already holds the decoded bytes.
                    decoded = encoded;
                }
                else
                {
                    using var compressed = new MemoryStream(encoded, false);
                    // ZLibStream reads the zlib-wrapped form that PDF Flate streams use.
                    using var inflate = new ZLibStream(compressed, CompressionMode.Decompress);
                    using var expanded = new MemoryStream();
                    var buffer = new byte[80 * 1024];
                    int read;
                    while ((read = inflate.Read(buffer)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        // The check runs before each write, so the buffer never grows past 64 MB,
                        // even when the inflated output would be far larger.
                        if (expanded.Length + read > 64L * 1024 * 1024)
                            throw new UserOperationException("A PDF oldaltartalma túl nagy a biztonságos tömörítéshez (64 MB/stream).");
                        expanded.Write(buffer, 0, read);
                    }
                    decoded = expanded.ToArray();
                }
                decodedTotalBytes += decoded.Length;
                // The same per-stream limit also covers unfiltered streams. The running total caps
                // all streams together at 200 MB.
                if (decoded.Length > 64L * 1024 * 1024 || decodedTotalBytes > 200L * 1024 * 1024)
                    throw new UserOperationException("A kibontott PDF-oldaltartalom túl nagy a biztonságos tömörítéshez.");
                token.ThrowIfCancellationRequested();
                var recompressed = Filtering.FlateDecode.Encode(decoded, PdfFlateEncodeMode.BestCompression);
                // The original bytes are kept unless the new encoding is strictly shorter.
                if (recompressed.Length >= encoded.Length) continue;
                stream.Stream.Value = recompressed;
                // The filter is set explicitly because streams that had no filter are now
                // Flate-encoded.
                stream.Elements.SetName("/Filter", "/FlateDecode");
                stream.Elements.SetInteger("/Length", recompressed.Length);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Stamps are drawn at positions measured from the page edges. The page must therefore have its
    /// origin at 0,0, no rotation, no UserUnit, a crop box equal to the media box, and a size of at
    /// least 72×72 pt.
    /// </summary>
    private static void ValidateStampPage(PdfPage page)
    {
        var media = page.MediaBox;
        if (page.Rotate != 0 || media.X1 != 0 || media.Y1 != 0 ||
            page.Elements.ContainsKey("/CropBox") && !page.CropBox.Equals(media) ||
            page.Elements.ContainsKey("/UserUnit") ||
            page.Width.Point < 72 || page.Height.Point < 72 ||
            !double.IsFinite(page.Width.Point) || !double.IsFinite(page.Height.Point))
            throw new UserOperationException("A feliratozás jelenleg csak forgatás nélküli, nem vágott, szabványos koordinátájú PDF-oldalakon támogatott (legalább 72 × 72 pont).");
    }

    /// <summary>
    /// XGraphics measures y downward from the top, so the number band runs from 28 pt to 10 pt
    /// above the bottom edge.
    /// </summary>
    private static void Stamp(PdfPage page, string toolId, PdfOptions options, int index)
    {
        StampFont.EnsureRegistered();
        using var graphics = XGraphics.FromPdfPage(page);
        var width = page.Width.Point;
        var height = page.Height.Point;
        if (toolId is "pdf.number")
        {
            var stampFont = new XFont(StampFont.Family, 10, XFontStyleEx.Regular);
            graphics.DrawString((options.NumberStart + index).ToString(CultureInfo.InvariantCulture), stampFont,
                XBrushes.Black, new XRect(0, height - 28, width, 18), XStringFormats.Center);
        }
        else
        {
            // The watermark is measured at 48 pt and shrunk so that its width fits within 80
            // percent of the shorter page side, never growing past 48. For example, on a 595×842
            // page a text 700 pt wide gives 595 × 0.8 / 700 × 48 ≈ 32.6 pt.
            var text = options.WatermarkText.Trim();
            var font = new XFont(StampFont.Family, 48, XFontStyleEx.Regular);
            var size = graphics.MeasureString(text, font).Width;
            // Math.Max keeps a zero-width measurement from dividing by zero.
            var scaled = Math.Min(48, Math.Min(width, height) * 0.8 / Math.Max(size, 1) * 48);
            font = new XFont(StampFont.Family, scaled, XFontStyleEx.Regular);
            // Moving the origin to the page centre first makes the -35° rotation turn about the
            // centre. The text is then centred on that point.
            graphics.TranslateTransform(width / 2, height / 2);
            graphics.RotateTransform(-35);
            graphics.DrawString(text, font, new XSolidBrush(XColor.FromArgb(210, 210, 210)), new XPoint(0, 0), XStringFormats.Center);
        }
    }

    /// <summary>
    /// Refuses encryption unless allowed. A document counts as encrypted when its security settings
    /// say so, or when any object is a dictionary with a /Crypt filter, or a /Standard filter
    /// together with /O and /U entries. It then refuses catalogs with forms, outlines, name trees,
    /// actions or other listed structures, documents with no pages, and pages with annotations.
    /// </summary>
    public static void ValidateSource(PdfDocument document, bool allowEncrypted = false, bool allowAnnotations = false)
    {
        if (!allowEncrypted &&
            (document.SecuritySettings.IsEncrypted ||
             document.Internals.GetAllObjects().OfType<PdfDictionary>()
                .Any(d => FilterIs(d, "/Crypt") || FilterIs(d, "/Standard") && d.Elements.ContainsKey("/O") && d.Elements.ContainsKey("/U"))))
            throw new UserOperationException("Titkosított PDF-et nem dolgozunk fel, akkor sem, ha jelszó nélkül megnyitható.");
        var catalog = document.Internals.Catalog;
        foreach (var key in new[] { "/AcroForm", "/Perms", "/Collection", "/Names", "/Outlines", "/StructTreeRoot", "/OpenAction", "/AA", "/OCProperties", "/AF" })
            if (catalog.Elements.ContainsKey(key))
                throw new UserOperationException("A PDF űrlapot, aláírást, könyvjelzőt, mellékletet vagy más összetett szerkezetet tartalmaz. Ezek megőrzéséhez ez a művelet még nem támogatott.");
        if (document.PageCount == 0)
            throw new UserOperationException("A PDF nem tartalmaz feldolgozható oldalt.");
        foreach (PdfPage page in document.Pages)
            if (!allowAnnotations && page.Elements.ContainsKey("/Annots") || page.Elements.ContainsKey("/AA"))
                throw new UserOperationException("A PDF megjegyzéseket, hivatkozásokat vagy interaktív elemeket tartalmaz. Ezek megőrzése még nem támogatott.");
    }

    /// <summary>
    /// Resolves an indirect /Filter value first, then matches either a single name or any name
    /// inside a filter array.
    /// </summary>
    internal static bool FilterIs(PdfDictionary dictionary, string filterName)
    {
        var filter = dictionary.Elements["/Filter"];
        if (filter is PdfReference reference) filter = reference.Value;
        if (filter is PdfName name && name.Value == filterName) return true;
        return filter is PdfArray filters && filters.Elements.OfType<PdfName>().Any(value => value.Value == filterName);
    }

    internal static void SaveAndValidate(PdfDocument document, string path, int expectedPages,
        CancellationToken token, string? password = null)
    {
        token.ThrowIfCancellationRequested();
        // CreateNew throws if the path already exists, so an existing file is never overwritten.
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
            // Passing false keeps the stream open so that it can be flushed to disk before the
            // using block closes it.
            document.Save(output, false);
            output.Flush(true);
        }
        token.ThrowIfCancellationRequested();
        // Reopening the saved file from disk checks what was actually written, not the document
        // still in memory.
        using var check = password is null ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
            : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
        if (check.PageCount != expectedPages)
            throw new UserOperationException("A kimeneti PDF ellenőrzése sikertelen; az eredeti fájl változatlan maradt.");
        token.ThrowIfCancellationRequested();
    }
}
