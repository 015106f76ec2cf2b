namespace Belsarel.Rentalor.Core;

public sealed record PdfRasterOptions
{
    public int Dpi { get; init; } = 150;
    public int Quality { get; init; } = 90;
    public ImageOutputFormat Format { get; init; } = ImageOutputFormat.Png;
    public bool StudioSource { get; init; }
}
