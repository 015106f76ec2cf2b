using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Belsarel.Rentalor.Archives;

/// <summary>
/// Holds every scanned folder and file open until the manifest is built: folders without delete sharing, so they
/// can't be renamed or removed, and files read-only with read sharing. The same path gives the same stream.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class FolderArchiveLeaseSet : IDisposable
{
    private readonly List<SafeFileHandle> directories = [];
    private readonly Dictionary<string, FileStream> files = new(StringComparer.OrdinalIgnoreCase);

    public void PinDirectory(string path)
    {
        // FILE_FLAG_BACKUP_SEMANTICS opens a directory; FILE_FLAG_OPEN_REPARSE_POINT keeps a link from being followed.
        var handle = CreateFileW(Path.GetFullPath(path), 0x80000000, 0x1 | 0x2, 0, 3, 0x02000000 | 0x00200000, 0);
        if (handle.IsInvalid) { handle.Dispose(); throw new Belsarel.Rentalor.Core.UserOperationException("A mappa nem zárolható: " + path); }
        directories.Add(handle);
    }

    public FileStream OpenFile(string path)
    {
        string full = Path.GetFullPath(path);
        if (!files.TryGetValue(full, out var stream)) files[full] = stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        return stream;
    }

    public void Dispose()
    {
        foreach (var stream in files.Values) stream.Dispose();
        foreach (var handle in directories) handle.Dispose();
        files.Clear(); directories.Clear();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
}
