using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Belsarel.Rentalor.FileRenaming;

/// <summary>
/// Holds one file open for the whole rename transaction. Opening checks the file against its preview snapshot
/// (identity, length, last write); each move first checks that the current name still leads to the held file
/// and never overwrites an existing name. The handle shares read, write and delete, so the file can be renamed
/// while it is held. Identity is the volume serial and file index on Windows and the device and inode number
/// elsewhere (Linux stat layout).
/// </summary>
internal sealed class NativeRenameHandle : IDisposable
{
    private readonly FileStream file;
    private readonly string identity;

    public NativeRenameHandle(string path, FileSnapshot snapshot)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget is not null || (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)) throw new IOException("Hivatkozás nem nevezhető át.");
        file = Open(path);
        try
        {
            identity = Identity(file.SafeFileHandle);
            if (Snapshot(file) != snapshot) throw new IOException("A fájl megváltozott az előnézet óta. Készíts új előnézetet.");
        }
        catch { file.Dispose(); throw; }
        CurrentPath = Path.GetFullPath(path);
    }

    public string CurrentPath { get; private set; }

    public void RenameTo(string path)
    {
        using (var current = Open(CurrentPath))
            if (Identity(current.SafeFileHandle) != identity) throw new IOException("A fájlt az átnevezés közben kicserélték.");
        File.Move(CurrentPath, path, overwrite: false);
        CurrentPath = path;
    }

    public void Dispose() => file.Dispose();

    /// <summary>The snapshot a preview row records for the file at path.</summary>
    internal static FileSnapshot Capture(string path)
    {
        using var stream = Open(path);
        return Snapshot(stream);
    }

    private static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    private static FileSnapshot Snapshot(FileStream stream) => new(stream.Length, File.GetLastWriteTimeUtc(stream.SafeFileHandle), Identity(stream.SafeFileHandle));

    private static string Identity(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            // BY_HANDLE_FILE_INFORMATION as 13 DWORDs: [7] volume serial, [11] and [12] file index high and low.
            var information = new uint[13];
            if (!GetFileInformationByHandle(handle, information)) throw new IOException("A fájl azonosítója nem olvasható.");
            return $"{information[7]:X8}-{information[11]:X8}{information[12]:X8}";
        }
        // struct stat begins with st_dev and st_ino, 8 bytes each, on 64-bit Linux.
        var status = new byte[256];
        if (fstat((int)handle.DangerousGetHandle(), status) != 0) throw new IOException("A fájl azonosítója nem olvasható.");
        return $"{BitConverter.ToUInt64(status, 0):X}-{BitConverter.ToUInt64(status, 8):X}";
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, [Out] uint[] information);

    [DllImport("libc", SetLastError = true)]
    private static extern int fstat(int descriptor, [Out] byte[] status);
}
