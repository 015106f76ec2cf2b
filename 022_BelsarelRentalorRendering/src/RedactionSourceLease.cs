using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Rendering;

internal sealed class RedactionSourceLease : IDisposable
{
    public RedactionSourceLease(string path, bool ownsDirectory) => throw new NotImplementedException();
    public FileStream Stream => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
