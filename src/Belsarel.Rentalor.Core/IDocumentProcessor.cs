/*
 * Document contract keyed by tool id: it turns source paths into a temporary output and returns
 * the output count.
 */
namespace Belsarel.Rentalor.Core;

public interface IDocumentProcessor
{
    bool CanProcess(string toolId);
    bool ProducesDirectory(string toolId);
    Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput, PdfOptions options, Action<double> progress, CancellationToken token);
}
