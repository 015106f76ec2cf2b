using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Archives;

internal static class FolderArchiveFiles
{
    /// <summary>The full path of a folder on a local drive; network shares and device paths are refused.</summary>
    public static string LocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new UserOperationException("A mappa teljes elérési útja szükséges.");
        string full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal)) throw new UserOperationException("Csak helyi meghajtón lévő mappa archiválható.");
        if (OperatingSystem.IsWindows() && new DriveInfo(full).DriveType is not (DriveType.Fixed or DriveType.Removable)) throw new UserOperationException("Csak helyi meghajtón lévő mappa archiválható.");
        if (!Directory.Exists(full)) throw new UserOperationException("A mappa nem található.");
        return full;
    }
}
