/*
 * Archive contract keyed by tool id: it names the output suffix and turns many paths into one
 * temporary output, reporting progress.
 */
namespace Belsarel.Rentalor.Core;

public interface IArchiveProcessor
{
    bool CanProcess(string toolId);
    bool ProducesDirectory(string toolId);
    string GetOutputSuffix(string toolId, ArchiveOptions options);
    Task ProcessAsync(string toolId, IReadOnlyList<string> paths, string temporaryOutput, ArchiveOptions options, Action<double> progress, CancellationToken token);
}
