using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Media;

internal sealed class UnifiedMediaPathLease : IDisposable
{
    public UnifiedMediaPathLease(string path, bool pinContent) => throw new NotImplementedException();
    public FileStream Stream => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
