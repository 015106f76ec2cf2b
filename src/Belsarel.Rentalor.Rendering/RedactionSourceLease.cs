using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Rendering;

/// <summary>The rendering tools' name for the shared source lease: a file held open for reading, or a folder held in place.</summary>
internal sealed class RedactionSourceLease(string path, bool ownsDirectory) : IDisposable
{
    private readonly VerifiedSourceLease lease = new(path, ownsDirectory);
    public FileStream Stream => lease.Stream;
    public void Dispose() => lease.Dispose();
}
