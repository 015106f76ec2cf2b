using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Archives;

internal sealed class FolderArchiveLeaseSet : IDisposable
{
    public void PinDirectory(string path) => throw new NotImplementedException();
    public FileStream OpenFile(string path) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
