namespace Belsarel.Rentalor.Core;

public sealed record PdfOptions
{
    public int Rotation { get; init; } = 90;
    public string Pages { get; init; } = "";
    public PdfSplitMode SplitMode { get; init; }
    public long TargetSizeBytes { get; init; }
    public int NumberStart { get; init; } = 1;
    public string WatermarkText { get; init; } = "";
    public double CropLeftMm { get; init; }
    public double CropTopMm { get; init; }
    public double CropRightMm { get; init; }
    public double CropBottomMm { get; init; }
    public string? MetadataTitle { get; init; }
    public string? MetadataAuthor { get; init; }
    public string? MetadataSubject { get; init; }
    public string? MetadataKeywords { get; init; }
    public string? Password { get; init; }
    public PdfImageOrientation ImageOrientation { get; init; }
    public double ImageMarginMm { get; init; }
    public int WatermarkOpacity { get; init; } = 30;
    public int WatermarkScalePercent { get; init; } = 50;
    public string? WatermarkImagePath { get; init; }
    public ExcelStudioPlan? ExcelStudioPlan { get; init; }
    public PdfStudioPlan? StudioPlan { get; init; }
}
