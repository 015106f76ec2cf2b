namespace Belsarel.Rentalor.Core;

/// <summary>
/// Identifiers for the tools. Image.convert is the same text DocumentEdgeService passes as a
/// literal.
/// </summary>
public static class ToolIds
{
    public const string PdfImages = "pdf.images";
    public const string PdfImageWatermark = "pdf.image_watermark";
    public const string ImageConvert = "image.convert";
}
