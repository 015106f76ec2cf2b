/*
 * Per-image collage settings for zoom, pan offsets and caption; CollageLayout sets CaptionBelow
 * when the caption is nonempty.
 */
namespace Belsarel.Rentalor.Core;

public sealed record CollageImageSettings(double Zoom, double PanX, double PanY, string Caption);
