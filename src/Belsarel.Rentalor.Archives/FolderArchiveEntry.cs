namespace Belsarel.Rentalor.Archives;

/// <summary>One scanned file or folder; the path is relative and starts with the root's name, e.g. "Root/sub/file".</summary>
public sealed record FolderArchiveEntry(string RelativePath, bool IsDirectory, long Length, long LastWriteTimeUtcTicks, string Sha256);
