namespace Belsarel.Rentalor.Core;

public enum WatermarkPlacement { Centered, BottomRight }
