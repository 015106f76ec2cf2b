using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Archives;

public sealed record FolderArchiveManifest(string RootPath, IReadOnlyList<FolderArchiveEntry> Entries)
{
    public static void ValidateName(string name) => throw new NotImplementedException();
}
