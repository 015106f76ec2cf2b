using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Media;

internal static class UnifiedMediaFiles
{
    public static string LocalPath(string path) => throw new NotImplementedException();
    public static string CreatePrivateDirectory(string parent) => throw new NotImplementedException();
    public static long MeasurePrivateDirectory(string directory) => throw new NotImplementedException();
    public static void RemovePrivateDirectory(string directory, string parent) => throw new NotImplementedException();
}
