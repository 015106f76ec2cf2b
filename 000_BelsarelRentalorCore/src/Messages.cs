namespace Belsarel.Rentalor.Core;

public static class Messages
{
    public static string MediaChanged => throw new NotImplementedException();
}
