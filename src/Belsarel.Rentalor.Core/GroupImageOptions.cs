/*
 * Options for combining several images into one output; defaults are quality 90 and three columns
 * of 300×300 cells with no gap.
 */
namespace Belsarel.Rentalor.Core;

public sealed record GroupImageOptions
{
    public ImageOutputFormat Format { get; init; }
    public int Quality { get; init; } = 90;
    public int Columns { get; init; } = 3;
    public int CellWidth { get; init; } = 300;
    public int CellHeight { get; init; } = 300;
    public int Gap { get; init; }
    public bool CropFill { get; init; }
    public CollageStudioPlan? StudioPlan { get; init; }
}
