using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.FileRenaming;

internal sealed class NativeRenameHandle : IDisposable
{
    public NativeRenameHandle(string path, FileSnapshot snapshot) => throw new NotImplementedException();
    public string CurrentPath => throw new NotImplementedException();
    public void RenameTo(string path) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
