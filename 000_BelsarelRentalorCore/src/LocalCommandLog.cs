namespace Belsarel.Rentalor.Core;

public static class LocalCommandLog
{
    public static void Write(Belsarel.Rentalor.Core.Engines.ProcessResult result, string category) => throw new NotImplementedException();
}
