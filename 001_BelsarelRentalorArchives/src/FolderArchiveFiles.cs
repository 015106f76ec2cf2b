using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Archives;

internal static class FolderArchiveFiles
{
    public static string LocalPath(string path) => throw new NotImplementedException();
}
