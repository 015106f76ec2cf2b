using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Belsarel.Rentalor.Core;

/// <summary>
/// Holds a source open while it is used: a file is opened for reading with readers-only sharing, so its bytes
/// cannot change under the lease; a directory (<c>directory: true</c>) is held against renaming or deletion
/// (a handle without delete sharing on Windows). Links and redirected folders are refused.
/// </summary>
public sealed class VerifiedSourceLease : IDisposable
{
    private readonly FileStream? stream;
    private readonly SafeFileHandle? directoryHandle;

    public VerifiedSourceLease(string path) : this(path, false) { }

    public VerifiedSourceLease(string path, bool directory)
    {
        string full = Path.GetFullPath(path);
        FileSystemInfo info = directory ? new DirectoryInfo(full) : new FileInfo(full);
        if (!info.Exists) throw new UserOperationException(directory ? "A mappa nem található." : "A forrásfájl nem található.");
        if (info.LinkTarget is not null || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UserOperationException("Hivatkozás vagy átirányított elem nem használható.");
        if (!directory) { stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read); return; }
        if (!OperatingSystem.IsWindows()) return;
        // FILE_LIST_DIRECTORY | FILE_READ_ATTRIBUTES, read/write sharing without delete, OPEN_EXISTING,
        // FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT.
        directoryHandle = CreateFileW(full, 0x81, 0x03, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
        if (directoryHandle.IsInvalid) { directoryHandle.Dispose(); throw new UserOperationException("A mappa nem zárolható a feldolgozás idejére."); }
    }

    public FileStream Stream => stream ?? throw new InvalidOperationException("A mappabérletnek nincs adatfolyama.");

    public void Dispose() { stream?.Dispose(); directoryHandle?.Dispose(); }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
}
