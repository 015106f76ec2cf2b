namespace Belsarel.Rentalor.Core;

public static class DisplayText
{
    public static string PathTooLong() => throw new NotImplementedException();
    public static string PathOperationUnavailable() => throw new NotImplementedException();
}
