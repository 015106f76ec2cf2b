/*
 * Contract for tools that fetch media from a URL into a temporary output.
 */
namespace Belsarel.Rentalor.Core;

public interface IOnlineMediaProcessor
{
    bool CanProcess(string toolId);
    Task ProcessAsync(string toolId, string url, string temporaryOutput, OnlineJobOptions options, Action<double> progress, CancellationToken token);
}
