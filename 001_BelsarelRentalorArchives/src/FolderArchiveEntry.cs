using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Archives;

public sealed record FolderArchiveEntry(string RelativePath, bool IsDirectory, long Length, long LastWriteTimeUtcTicks, string Sha256);
