using System.Runtime.Versioning;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Archives;

/// <summary>
/// Holds every scanned folder and file open until the manifest is built, through the shared source lease: folders
/// can't be renamed or removed, and files are read-only with read sharing. The same path gives the same stream.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class FolderArchiveLeaseSet : IDisposable
{
    private readonly List<VerifiedSourceLease> directories = [];
    private readonly Dictionary<string, VerifiedSourceLease> files = new(StringComparer.OrdinalIgnoreCase);

    public void PinDirectory(string path) => directories.Add(new VerifiedSourceLease(path, true));

    public FileStream OpenFile(string path)
    {
        string full = Path.GetFullPath(path);
        if (!files.TryGetValue(full, out var lease)) files[full] = lease = new VerifiedSourceLease(full);
        return lease.Stream;
    }

    public void Dispose()
    {
        foreach (var lease in files.Values.Concat(directories)) lease.Dispose();
        files.Clear(); directories.Clear();
    }
}
