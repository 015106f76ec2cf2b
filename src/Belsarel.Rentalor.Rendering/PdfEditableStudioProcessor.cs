/*
 * Applies per-source content edits from a studio plan, then passes the rewritten sources to a
 * composing processor that assembles the pages. A plan without content edits goes straight to the
 * composer. Otherwise each edited source is rewritten into a private temporary workspace and
 * hashed again. Its path and hash then replace the original in a new plan, so the composer checks
 * and reads the edited files in their place. Edits take progress from 0 to 30, the composer takes
 * the rest, and the workspace is deleted once the composer has finished or failed.
 */
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Pdf;
using System.Security.Cryptography;

namespace Belsarel.Rentalor.Rendering;

public sealed class PdfEditableStudioProcessor : IDocumentProcessor
{
    private readonly IDocumentProcessor composer;
    private readonly PdfContentEditor contentEditor;

    public PdfEditableStudioProcessor(IDocumentProcessor? composer = null, PdfContentEditor? contentEditor = null)
    {
        // Without an injected composer, page assembly falls to a new PdfStudioProcessor.
        this.composer = composer ?? new PdfStudioProcessor();
        this.contentEditor = contentEditor ?? new PdfContentEditor();
    }

    public bool CanProcess(string toolId)
        => toolId == "pdf.edit" || toolId == "pdf.studio";

    public bool ProducesDirectory(string toolId) => false;

    public async Task<DocumentResult> ProcessAsync(
        string toolId,
        IReadOnlyList<string> sourcePaths,
        string temporaryOutput,
        PdfOptions options,
        Action<double> progress,
        CancellationToken cancellationToken)
    {
        // The tool id is checked again here because callers may call ProcessAsync without asking
        // CanProcess first.
        if (!CanProcess(toolId) || options.StudioPlan is not { } plan)
            throw new UserOperationException("A PDF mentéséhez szerkesztési terv szükséges.");

        if (plan.ContentEdits.Count == 0)
        {
            return await composer.ProcessAsync(toolId, sourcePaths, temporaryOutput, options, progress, cancellationToken).ConfigureAwait(false);
        }

        if (sourcePaths.Count != plan.SourceSha256s.Count)
            throw new UserOperationException("A PDF-források és a szerkesztési terv nem egyeznek.");

        // Content edits are accepted only when every source hash equals the logical source hash at
        // the same index, so the sources being edited are the ones the plan describes.
        if (plan.SourceSha256s.Where((hash, index) => !string.Equals(hash, plan.LogicalSourceSha256s[index], StringComparison.OrdinalIgnoreCase)).Any())
            throw new UserOperationException("A tartalmi szerkesztés logikai PDF-forrásai nem ellenőrizhetők.");

        // A random GUID makes the folder name unique; the fixed prefix is the same one the cleanup
        // at the end passes to TryDeleteAsync.
        var workspace = Path.Combine(Path.GetTempPath(), "BelsarelPdfContent-" + Guid.NewGuid().ToString("N"));
        RedactionWorkspace.Create(workspace);

        try
        {
            using var lease = new RedactionSourceLease(workspace, ownsDirectory: true);
            // Working copies start as the originals, so sources without edits keep their own path
            // and hash in the composed plan.
            var rewrittenPaths = sourcePaths.ToArray();
            var hashes = plan.SourceSha256s.ToArray();
            var completed = 0;

            foreach (var edits in plan.ContentEdits)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The output file is named by zero-padded source index, so source 3 becomes
                // source-0003.pdf.
                var rewritten = Path.Combine(workspace, $"source-{edits.SourceIndex:D4}.pdf");
                await contentEditor.ApplyAsync(sourcePaths[edits.SourceIndex], rewritten, edits, cancellationToken).ConfigureAwait(false);

                // The hash is taken from the rewritten bytes, so the composer's source check
                // matches the edited file rather than the original.
                using (var result = new RedactionSourceLease(rewritten, ownsDirectory: false))
                    hashes[edits.SourceIndex] = Convert.ToHexString(await SHA256.HashDataAsync(result.Stream, cancellationToken).ConfigureAwait(false));

                rewrittenPaths[edits.SourceIndex] = rewritten;
                // With two edit sets, progress reports 15 and then 30.
                progress(30d * (++completed) / plan.ContentEdits.Count);
            }

            // The new plan keeps the pages, numbering and logical-source data, but uses the new
            // hashes and drops the edit list that has now been applied.
            var composedPlan = new PdfStudioPlan(
                hashes,
                plan.Pages,
                plan.Numbering,
                null,
                plan.LogicalSourceIndices,
                plan.LogicalSourceSha256s);
            var composedOptions = options with { StudioPlan = composedPlan };

            // Composer progress from 0 to 100 is mapped onto 30 to 100, so 50 is reported as 65.
            return await composer.ProcessAsync(
                toolId,
                rewrittenPaths,
                temporaryOutput,
                composedOptions,
                value => progress(30d + 0.7d * value),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The workspace is removed after success, failure or cancellation; the temp root and
            // prefix are passed so the cleanup can limit what it deletes.
            await TemporaryDirectoryCleanup.TryDeleteAsync(workspace, Path.GetTempPath(), "BelsarelPdfContent-").ConfigureAwait(false);
        }
    }
}
