/*
 * Single-image contract keyed by tool id that writes its result into a stream the caller supplies.
 */
namespace Belsarel.Rentalor.Core;

public interface IFileProcessor
{
    bool CanProcess(string toolId);
    string GetOutputSuffix(string toolId, ImageOptions options);
    Task ProcessAsync(string toolId, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token);
}
