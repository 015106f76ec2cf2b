/*
 * Builds new PDFs from pages of existing PDFs through PDFium's page import, without rendering
 * them. Split writes one file per page group into an output directory, and the other tools write a
 * single file. Each run first checks the plan's shape, works out the page groups and output paths,
 * and checks each source's size and SHA-256 against the plan. Then, holding the shared native
 * gate, it opens every source and checks the page references. For each output it imports runs of
 * pages, applies rotations, saves through a streaming write callback, and reopens the saved file
 * to check its page count. On any failure the outputs tracked so far are deleted, and native
 * documents and leases are released in finally blocks.
 */
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Pdf;
using PDFiumCore;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using static PDFiumCore.fpdf_ppo;
using static PDFiumCore.fpdf_edit;
using static PDFiumCore.fpdf_save;
using static PDFiumCore.fpdfview;

namespace Belsarel.Rentalor.Rendering;

/// <summary>
/// Deterministic native structural processor. Merge and split deliberately do not
/// rasterize pages or call a rendering engine just to change the PDF file container.
/// </summary>
public sealed class PdfiumMergeProcessor : IDocumentProcessor
{
    /// <summary>
    /// 2 GiB, which is 2,147,483,648 bytes, for all sources together.
    /// </summary>
    public const long MaximumTotalSourceBytes = 2L * 1024 * 1024 * 1024;

    public bool CanProcess(string toolId)
        => toolId == "pdf.merge" || toolId == "pdf.split" || toolId == "pdf.reorder" || toolId == "pdf.rotate" || toolId == "pdf.compose";

    public bool ProducesDirectory(string toolId) => toolId == "pdf.split";

    public async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput, PdfOptions options, Action<double> progress, CancellationToken token)
    {
        if (!CanProcess(toolId) || options.StudioPlan is not { } plan || sourcePaths.Count != plan.SourceSha256s.Count)
            throw new UserOperationException("A PDF-művelet forrásai és oldalterve nem egyeznek.");

        // Only plans of 1 to 2000 pages are handled, and only with no content edits, numbering,
        // crops or annotations; any of those throws instead.
        if (plan.Pages.Count is < 1 or > 2000 || plan.ContentEdits.Count != 0 ||
            plan.Numbering is not null ||
            plan.Pages.Any(page => page.Crop is not null || page.Annotations.Count != 0))
        {
            throw new UserOperationException("A gyors PDF-oldalmotor rendezést, másolást, törlést, forgatást és szétbontást kezel.");
        }

        // Each group holds positions in plan.Pages. A non-split run has one group with every
        // position, for example 0, 1 and 2 for three pages.
        var outputGroups = toolId == "pdf.split"
            ? PdfPageSelection.Split(options, plan.Pages.Count)
            : new List<int[]> { Enumerable.Range(0, plan.Pages.Count).ToArray() };

        // For split the target is itself a directory; otherwise it is a file path whose parent
        // folder must already exist.
        var outputDirectoryPath = toolId == "pdf.split" ? Path.GetFullPath(temporaryOutput) : Path.GetDirectoryName(Path.GetFullPath(temporaryOutput))!;
        if (!Directory.Exists(outputDirectoryPath))
            throw new UserOperationException("A PDF kimeneti mappája nem érhető el.");

        // Split files are numbered from 1, so group 0 becomes oldal_0001.pdf in every-page mode
        // and resz_0001.pdf in any other mode; a non-split run has one path.
        var outputPaths = outputGroups.Select((_, index) => toolId == "pdf.split"
            ? Path.Combine(outputDirectoryPath, options.SplitMode == PdfSplitMode.EveryPage ? $"oldal_{index + 1:D4}.pdf" : $"resz_{index + 1:D4}.pdf")
            : Path.GetFullPath(temporaryOutput)).ToArray();

        if (outputPaths.Any(path => File.Exists(path) || Directory.Exists(path)))
            throw new UserOperationException("Az egyik ideiglenes PDF-kimenet már létezik.");

        var sourcePathsFull = sourcePaths.Select(Path.GetFullPath).ToArray();
        var leases = new List<RedactionSourceLease>(sourcePathsFull.Length);
        var writtenPaths = new List<string>(outputPaths.Length);
        try
        {
            long totalBytes = 0;
            for (var index = 0; index < sourcePathsFull.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                // Each lease is added to the list before it is checked, so the outer finally
                // disposes it even when the check throws.
                var lease = new RedactionSourceLease(sourcePathsFull[index], ownsDirectory: false);
                leases.Add(lease);
                // The checked addition throws OverflowException instead of wrapping; an empty
                // source or a running total above the limit is rejected.
                totalBytes = checked(totalBytes + lease.Stream.Length);
                if (lease.Stream.Length <= 0 || totalBytes > MaximumTotalSourceBytes)
                    throw new UserOperationException("A feldolgozandó PDF-ek összmérete legfeljebb 2 GB lehet.");

                // Hashing reads the stream to its end, so the position is reset to 0 afterwards.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(lease.Stream, token).ConfigureAwait(false));
                lease.Stream.Position = 0;
                if (!hash.Equals(plan.SourceSha256s[index], StringComparison.OrdinalIgnoreCase))
                    throw new UserOperationException("Az egyik forrás-PDF megváltozott a betöltés óta. Töltsd be újra.");
                // Verifying sources takes progress from 0 to 10.
                progress(10d * (index + 1) / sourcePathsFull.Length);
            }

            using var leasedOutputDirectory = new RedactionSourceLease(outputDirectoryPath, ownsDirectory: true);

            // Every PDFium call below runs while holding this gate, which PdfiumPdfRenderer also
            // exposes, and the gate is released in the matching finally.
            await PdfiumPdfRenderer.NativeGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                PdfiumPdfRenderer.EnsureInitialized();

                var opened = new List<FpdfDocumentT>(sourcePathsFull.Length);
                try
                {
                    for (var index = 0; index < sourcePathsFull.Length; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        var document = FPDF_LoadDocument(sourcePathsFull[index], null);
                        if (document is null)
                            throw new UserOperationException("Az egyik PDF sérült, jelszóval védett vagy nem támogatott.");
                        opened.Add(document);
                    }

                    // Every page reference is checked against the opened documents before any
                    // output is created, so a bad reference never leaves a partial file.
                    foreach (var page in plan.Pages)
                    {
                        if (page.SourceIndex < 0 || page.SourceIndex >= opened.Count ||
                            page.PageIndex < 0 || page.PageIndex >= FPDF_GetPageCount(opened[page.SourceIndex]))
                        {
                            throw new UserOperationException("A PDF-oldalterv nem létező oldalra hivatkozik.");
                        }
                    }

                    // Importing takes progress from 10 to 84, in proportion to the pages imported
                    // across all groups.
                    var total = outputGroups.Sum(group => group.Length);
                    var completed = 0;
                    for (var outputIndex = 0; outputIndex < outputGroups.Count; outputIndex++)
                    {
                        token.ThrowIfCancellationRequested();
                        var group = outputGroups[outputIndex];
                        FpdfDocumentT? destination = null;
                        try
                        {
                            destination = FPDF_CreateNewDocument();
                            if (destination is null) throw new UserOperationException("A PDF munkadokumentuma nem hozható létre.");

                            for (var cursor = 0; cursor < group.Length;)
                            {
                                token.ThrowIfCancellationRequested();
                                // Consecutive pages from the same source are gathered into one run
                                // and imported with one call. For example, plan pages (source 0,
                                // page 2), (0, 5), (1, 0) give indices 2 and 5 inserted at
                                // position 0, then index 0 inserted at position 2.
                                var sourceIndex = plan.Pages[group[cursor]].SourceIndex;
                                var runEnd = cursor + 1;
                                while (runEnd < group.Length && plan.Pages[group[runEnd]].SourceIndex == sourceIndex) runEnd++;
                                var indices = Enumerable.Range(cursor, runEnd - cursor).Select(position => plan.Pages[group[position]].PageIndex).ToArray();

                                // Viewer preferences are taken only from the source of the group's
                                // first run.
                                if (cursor == 0) FPDF_CopyViewerPreferences(destination, opened[sourceIndex]);
                                // Passing indices[0] by reference gives PDFium the start of the
                                // array; the run always has at least one page, so the element
                                // exists. The insert position is cursor, the number of pages
                                // already in the destination.
                                if (FPDF_ImportPagesByIndex(destination, opened[sourceIndex], ref indices[0], (ulong)indices.Length, cursor) == 0)
                                    throw new UserOperationException("Az egyik PDF-oldal nem importálható a kimeneti dokumentumba.");

                                for (var runOffset = 0; runOffset < indices.Length; runOffset++)
                                {
                                    token.ThrowIfCancellationRequested();
                                    var degrees = plan.Pages[group[cursor + runOffset]].RotationDegrees;
                                    if (degrees == 0) continue;
                                    // Imported pages sit at their plan order within the group, so
                                    // the page for runOffset is at cursor + runOffset.
                                    var outputPage = FPDF_LoadPage(destination, cursor + runOffset);
                                    if (outputPage is null) throw new UserOperationException("Az importált PDF-oldal nem érhető el.");
                                    try
                                    {
                                        // PDFium stores rotation as quarter turns from 0 to 3. An
                                        // existing 1 (90°) plus 180 degrees gives (1 + 2) % 4 = 3.
                                        FPDFPageSetRotation(outputPage, (FPDFPageGetRotation(outputPage) + degrees / 90) % 4);
                                    }
                                    finally { FPDF_ClosePage(outputPage); }
                                }

                                completed += indices.Length;
                                cursor = runEnd;
                                progress(10d + 74d * completed / total);
                            }

                            token.ThrowIfCancellationRequested();
                            // Track before writing so a failed or cancelled save cannot
                            // leave a deleted/partial file behind under its final name.
                            writtenPaths.Add(outputPaths[outputIndex]);
                            Save(destination, outputPaths[outputIndex], token);
                        }
                        finally { if (destination is not null) FPDF_CloseDocument(destination); }
                        token.ThrowIfCancellationRequested();
                        // The destination is closed before this check, which reopens the saved
                        // file from disk and compares its page count with the group size.
                        Validate(outputPaths[outputIndex], group.Length);
                        // Saving and checking take progress from 84 to 99, one step per output
                        // file.
                        progress(84d + 15d * (outputIndex + 1) / outputGroups.Count);
                    }

                    // The result carries the number of files written.
                    return new DocumentResult(outputGroups.Count);
                }
                catch
                {
                    // Never leave any planned output in a partially written or invalid
                    // state, including earlier files in an interrupted split/merge run.
                    foreach (var path in writtenPaths)
                    {
                        // Only IOException is caught here, so a failed delete does not hide the
                        // exception being rethrown.
                        try { File.Delete(path); } catch (IOException) { /* preserve primary error */ }
                    }
                    throw;
                }
                finally { foreach (var document in opened) FPDF_CloseDocument(document); }
            }
            finally { PdfiumPdfRenderer.NativeGate.Release(); }
        }
        finally { foreach (var lease in leases) lease.Dispose(); }
    }

    /// <summary>
    /// Writes the document to a new file through PDFium's write callback, copying native data into
    /// managed memory in blocks of at most 1 MiB.
    /// </summary>
    private static void Save(FpdfDocumentT document, string path, CancellationToken token)
    {
        Exception? writeError = null;
        // CreateNew throws if the file already exists, so an existing file is never overwritten.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);
        using var writer = new FPDF_FILEWRITE_();
        var buffer = new byte[1024 * 1024];
        // PDFium's file-write struct expects version 1.
        writer.Version = 1;
        // The callback copies size bytes from native memory in chunks. For example, 2.5 MiB is
        // written as 1 MiB, 1 MiB and 0.5 MiB.
        writer.WriteBlock = (_, data, size) =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                var remaining = size;
                var source = data;
                while (remaining > 0)
                {
                    var chunk = (int)Math.Min((ulong)buffer.Length, remaining);
                    Marshal.Copy(source, buffer, 0, chunk);
                    output.Write(buffer, 0, chunk);
                    remaining -= (ulong)chunk;
                    source = IntPtr.Add(source, chunk);
                }
                return 1;
            }
            catch (Exception error)
            {
                writeError = error;
                return 0;
            }
        };

        // A failed save rethrows the callback's stored error, such as a cancellation, or throws a
        // general error if there is none.
        if (FPDF_SaveAsCopy(document, writer, 0) == 0)
            throw writeError ?? new UserOperationException("A PDF mentése nem sikerült.");
        // flushToDisk asks the operating system to write its buffered data to the device before
        // the file is reopened for the check.
        output.Flush(flushToDisk: true);
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Opens the saved file with PDFium and throws if it cannot be loaded or its page count differs
    /// from the planned count.
    /// </summary>
    private static void Validate(string path, int expectedPages)
    {
        var document = FPDF_LoadDocument(path, null);
        if (document is null) throw new UserOperationException("Az elkészült PDF nem nyitható meg.");
        try
        {
            if (FPDF_GetPageCount(document) != expectedPages) throw new UserOperationException("Az elkészült PDF oldalszáma eltér a tervtől.");
        }
        finally { FPDF_CloseDocument(document); }
    }
}
