using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.OnlineClip;

public sealed class OnlineClipService
{
    public OnlineClipService(string ytDlpExecutable, string ffmpegDirectory, string? denoPath = null) => throw new NotImplementedException();
    public Task<OnlineClipResult> ConvertAsync(OnlineClipRequest request, string outputPath, IProgress<double>? progress = null, CancellationToken token = default) => throw new NotImplementedException();
}
