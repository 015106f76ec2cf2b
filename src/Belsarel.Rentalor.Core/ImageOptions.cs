/*
 * Settings for one image conversion: output format and quality, WebP lossless and target size,
 * optional width and height limits with upscaling, DPI, rectangle or aspect-ratio crop, watermark
 * text or image, and an optional document corner crop; quality defaults to 90.
 */
namespace Belsarel.Rentalor.Core;

public sealed record ImageOptions
{
    public ImageOutputFormat Format { get; init; }
    public int Quality { get; init; } = 90;
    public bool WebpLossless { get; init; }
    public long TargetSizeBytes { get; init; }
    public int? MaxWidth { get; init; }
    public int? MaxHeight { get; init; }
    public bool AllowUpscale { get; init; }
    public int Dpi { get; init; }
    public bool PortraitCrop { get; init; }
    public int CropLeft { get; init; }
    public int CropTop { get; init; }
    public int CropWidth { get; init; }
    public int CropHeight { get; init; }
    public bool CropByAspectRatio { get; init; }
    public int CropRatioWidth { get; init; }
    public int CropRatioHeight { get; init; }
    public WatermarkPlacement WatermarkPlacement { get; init; }
    public double WatermarkOpacity { get; init; }
    public double WatermarkScale { get; init; }
    public string WatermarkText { get; init; } = "";
    public string WatermarkImagePath { get; init; } = "";
    /// <summary>
    /// Holds the four corner points together with the source size and hash they were picked on.
    /// </summary>
    public DocumentCropCorners? DocumentCorners { get; init; }
}
