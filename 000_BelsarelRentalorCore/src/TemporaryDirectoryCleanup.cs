namespace Belsarel.Rentalor.Core;

public static class TemporaryDirectoryCleanup
{
    public static Task TryDeleteAsync(string path, string? root, string prefix) => throw new NotImplementedException();
    public static Task TryDeleteFileAsync(string path, string? root, string prefix) => throw new NotImplementedException();
}
