namespace Belsarel.Rentalor.Media;

public sealed partial class OnlineMediaService
{
    private static OnlineMediaInfo ParseInfo(string json) => throw new NotImplementedException();
}
