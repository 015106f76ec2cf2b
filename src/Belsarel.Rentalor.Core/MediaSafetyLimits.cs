namespace Belsarel.Rentalor.Core;

public static class MediaSafetyLimits
{
    /// <summary>ffprobe's -probesize: at most 50 MB of a file is read to identify its streams.</summary>
    public const string ProbeSize = "50000000";
}
