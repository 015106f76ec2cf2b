/*
 * Contract for media tools keyed by tool id that combine several source files into one temporary
 * output.
 */
namespace Belsarel.Rentalor.Core;

public interface IMediaGroupProcessor
{
    bool CanProcess(string toolId);
    string GetSuffix(string toolId, MediaOptions options);
    Task ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutputPath, MediaOptions options, Action<double> progress, CancellationToken token);
}
