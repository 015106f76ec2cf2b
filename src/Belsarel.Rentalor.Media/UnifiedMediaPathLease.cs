using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Media;

/// <summary>
/// The join job's name for the shared source lease: a file held open for reading, shared only with readers, or with
/// <c>pinContent</c> a real folder (not a link) held in place while the job works in it.
/// </summary>
internal sealed class UnifiedMediaPathLease(string path, bool pinContent) : IDisposable
{
    private readonly VerifiedSourceLease lease = new(path, pinContent);
    public FileStream Stream => lease.Stream;
    public void Dispose() => lease.Dispose();
}
