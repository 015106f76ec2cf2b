/*
 * Runs page splitting and lossless compression on a single PDF, keeping its structure intact. The
 * source is opened through a lease, checked for size and page count, and its structure is
 * snapshotted before anything changes. Splitting hands each page group to the studio processor,
 * using a plan keyed by the source's SHA-256 digest. Compression saves optimized content streams
 * to memory, enforces the size rules, re-opens and verifies the result against the snapshot, and
 * only then writes the output file.
 */
using System.Security.Cryptography;
using Belsarel.Rentalor.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Belsarel.Rentalor.Pdf;

internal static class PdfPreservingOperations
{
    internal static async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string output, PdfOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (sourcePaths.Count != 1)
        {
            throw new UserOperationException("Egy PDF-forrás szükséges.");
        }
        using var lease = new PdfStudioSourceLease(sourcePaths[0], false);
        // The byte-size limit is checked on the raw stream, so oversized files are rejected before
        // any parsing.
        if (lease.Stream.Length <= 0 || lease.Stream.Length > 200L * 1024 * 1024)
        {
            throw new UserOperationException("A PDF mérete 1 bájt és 200 MB között lehet.");
        }
        using var document = PdfReader.Open(lease.Stream, PdfDocumentOpenMode.Modify);
        // The snapshot must be taken before OptimizeContentStreams changes the document in place,
        // because the saved copy is later verified against it.
        var structure = PdfCompressionStructure.Capture(document, token);
        if (document.PageCount > 2000)
        {
            throw new UserOperationException("Egy feladatban legfeljebb 2000 PDF-oldal dolgozható fel.");
        }
        if (toolId is "pdf.split")
        {
            var groups = PdfPageSelection.Split(options, document.PageCount);
            // Opening the document read from the stream, so it is rewound to hash the whole file.
            lease.Stream.Position = 0;
            var sourceDigest = Convert.ToHexString(await SHA256.HashDataAsync(lease.Stream, token).ConfigureAwait(false));
            using var folder = new PdfStudioSourceLease(output, true);
            for (var index = 0; index < groups.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var file = options.SplitMode == PdfSplitMode.EveryPage ? $"oldal_{index + 1:D4}.pdf" : $"resz_{index + 1:D4}.pdf";
                // Every page refers to source index 0, the only digest in the plan.
                var plan = new PdfStudioPlan([sourceDigest], groups[index].Select(page => new PdfStudioPage(0, page)));
                // A for-loop variable is shared across iterations, so the lambda takes a
                // per-iteration copy. With 4 groups, index 1 at 50% reports (1 + 0.5) * 99 / 4 =
                // 37.125.
                var captured = index;
                await new PdfStudioProcessor().ProcessAsync("pdf.studio", sourcePaths, Path.Combine(output, file),
                    new PdfOptions { StudioPlan = plan }, value => progress((captured + value / 100d) * 99d / groups.Count), token).ConfigureAwait(false);
            }
            return new DocumentResult(groups.Count);
        }
        if (toolId is "pdf.compress_target" && (options.TargetSizeBytes < 1024 || options.TargetSizeBytes > 200L * 1024 * 1024))
        {
            throw new UserOperationException("A célméret 1 KB és 200 MB között lehet.");
        }
        // A file already within the target size is copied unchanged, with no optimization attempt.
        var fitsTarget = toolId == "pdf.compress_target" && lease.Stream.Length <= options.TargetSizeBytes;
        using var candidate = new MemoryStream();
        if (fitsTarget)
        {
            lease.Stream.Position = 0;
            await lease.Stream.CopyToAsync(candidate, token).ConfigureAwait(false);
        }
        else
        {
            // A false result means nothing was optimized, so no output is produced.
            if (!PdfSharpProcessor.OptimizeContentStreams(document, token))
            {
                throw new UserOperationException("A PDF tartalma már veszteségmentesen tömörített. Új fájl nem készült.");
            }
            token.ThrowIfCancellationRequested();
            document.Save(candidate, false);
            if (toolId == "pdf.compress_target" && candidate.Length > options.TargetSizeBytes)
            {
                throw new UserOperationException("A megadott célméret veszteségmentes tömörítéssel nem érhető el. Válassz nagyobb célméretet vagy képoptimalizálást.");
            }
            // Any non-target compression that does not shrink the file is rejected too.
            if (candidate.Length >= lease.Stream.Length)
            {
                throw new UserOperationException("A PDF ezzel a veszteségmentes módszerrel nem lett kisebb. Új fájl nem készült.");
            }
        }
        token.ThrowIfCancellationRequested();
        candidate.Position = 0;
        // The candidate is re-parsed from memory, so a structural mismatch stops before anything
        // reaches disk.
        using (var verified = PdfReader.Open(candidate, PdfDocumentOpenMode.Import))
        {
            PdfCompressionStructure.Verify(verified, structure, token);
        }
        candidate.Position = 0;
        using var outputDirectory = new PdfStudioSourceLease(Path.GetDirectoryName(Path.GetFullPath(output))!, true);
        progress(99);
        token.ThrowIfCancellationRequested();
        // CreateNew throws if the output already exists, so no existing file is overwritten.
        using (var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            try
            {
                await candidate.CopyToAsync(target, token).ConfigureAwait(false);
                // Flush(true) also flushes the operating system buffers to disk before success is
                // reported.
                target.Flush(true);
            }
            // A cancelled or failed write leaves no partial file behind.
            catch { target.Dispose(); File.Delete(output); throw; }
        }
        token.ThrowIfCancellationRequested();
        return new DocumentResult(1);
    }
}
