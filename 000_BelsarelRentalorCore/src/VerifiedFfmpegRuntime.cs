namespace Belsarel.Rentalor.Core;

public sealed class VerifiedFfmpegRuntime : IDisposable
{
    public VerifiedFfmpegRuntime(string directory, CancellationToken token) => throw new NotImplementedException();
    public string H264Encoder => throw new NotImplementedException();
    public void EnsureDirectory(string directory) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
