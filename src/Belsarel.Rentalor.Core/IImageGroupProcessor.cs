/*
 * Contract for tools keyed by tool id that turn several image paths into one temporary output
 * file.
 */
namespace Belsarel.Rentalor.Core;

public interface IImageGroupProcessor
{
    bool CanProcess(string toolId);
    string GetOutputSuffix(string toolId, GroupImageOptions options);
    Task ProcessAsync(string toolId, IReadOnlyList<string> paths, string temporaryOutputPath, GroupImageOptions options, Action<double> progress, CancellationToken token);
}
