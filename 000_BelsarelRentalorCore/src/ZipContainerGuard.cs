namespace Belsarel.Rentalor.Core;

public static class ZipContainerGuard
{
    public static void Validate(Stream stream) => throw new NotImplementedException();
}
