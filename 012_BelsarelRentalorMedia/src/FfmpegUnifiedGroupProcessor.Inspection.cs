namespace Belsarel.Rentalor.Media;

public sealed partial class FfmpegUnifiedGroupProcessor
{
    private Task<Info> Inspect(string path, CancellationToken token) => throw new NotImplementedException();
}
