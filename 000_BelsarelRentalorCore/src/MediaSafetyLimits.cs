namespace Belsarel.Rentalor.Core;

public static class MediaSafetyLimits
{
    public const string ProbeSize = "50000000";
}
