/*
 * Contract for media tools keyed by tool id that convert one source file into a temporary output
 * path.
 */
namespace Belsarel.Rentalor.Core;

public interface IMediaProcessor
{
    bool CanProcess(string toolId);
    string GetSuffix(string toolId, MediaOptions options);
    Task ProcessAsync(string toolId, string sourcePath, string temporaryOutputPath, MediaOptions options, Action<double> progress, CancellationToken token);
}
