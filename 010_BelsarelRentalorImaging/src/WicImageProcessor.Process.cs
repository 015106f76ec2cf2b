using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Imaging;

public sealed partial class WicImageProcessor
{
    public Task ProcessAsync(string toolId, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token) => throw new NotImplementedException();
}
