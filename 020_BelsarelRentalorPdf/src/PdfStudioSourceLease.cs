using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Pdf;

internal sealed class PdfStudioSourceLease : IDisposable
{
    public PdfStudioSourceLease(string path, bool directory) => throw new NotImplementedException();
    public FileStream Stream => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
