using PdfSharp.Pdf;

namespace Belsarel.Rentalor.Pdf;

/// <summary>
/// Editor-visible page geometry snapshot (post-normalization).
/// Width/Height are the effective axis-aligned page dims after /Rotate and
/// crop normalization. RotationDegrees is the total /Rotate as set on the source page.
/// The four Crop* fields are echoes of the original /CropBox / /MediaBox values.
/// </summary>
/// <param name="Width">Effective visual width in points after /CropBox + /Rotate normalization.</param>
/// <param name="Height">Effective visual height in points after /CropBox + /Rotate normalization.</param>
/// <param name="RotationDegrees">Total surfaced /Rotate.</param>
/// <param name="CropLeft">Original /CropBox or /MediaBox left edge.</param>
/// <param name="CropBottom">Original crop bottom edge.</param>
/// <param name="CropRight">Original crop right edge.</param>
/// <param name="CropTop">Original crop top edge.</param>
public sealed record PdfStudioPageGeometry(
    double Width,
    double Height,
    int RotationDegrees,
    double CropLeft,
    double CropBottom,
    double CropRight,
    double CropTop);
