namespace Belsarel.Rentalor.Core;

public sealed class VerifiedSourceLease : IDisposable
{
    public VerifiedSourceLease(string path) => throw new NotImplementedException();
    public VerifiedSourceLease(string path, bool directory) => throw new NotImplementedException();
    public FileStream Stream => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
