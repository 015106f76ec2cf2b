using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.ProtectedArchives;

internal static class ProtectedArchiveWorker
{
    public static string LocalPath(string path) => throw new NotImplementedException();
    public static void NoLinks(string directory) => throw new NotImplementedException();
    public static void CreatePrivateDirectory(string path) => throw new NotImplementedException();
    public static void RemovePrivateDirectory(string path, string parent, string prefix) => throw new NotImplementedException();
}
