/*
 * Declares two operations: inspecting an online media URL, and downloading it into a named file in
 * a folder with options, progress and cancellation.
 */
namespace Belsarel.Rentalor.Media;

public interface IOnlineMediaService
{
    Task<OnlineMediaInfo> InspectAsync(string url, CancellationToken token = default);
    Task<string> DownloadAsync(string url, string outputFolder, string outputName, OnlineDownloadOptions options, IProgress<double>? progress = null, CancellationToken token = default);
}
