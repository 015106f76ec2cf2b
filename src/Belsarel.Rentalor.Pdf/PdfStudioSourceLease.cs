using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Pdf;

/// <summary>The PDF tools' name for the shared source lease: a file held open for reading, or a folder held in place.</summary>
internal sealed class PdfStudioSourceLease(string path, bool directory) : IDisposable
{
    private readonly VerifiedSourceLease lease = new(path, directory);
    public FileStream Stream => lease.Stream;
    public void Dispose() => lease.Dispose();
}
