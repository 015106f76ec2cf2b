namespace Belsarel.Rentalor.Core;

public sealed record PdfStudioPage(int SourceIndex, int PageIndex)
{
    public int RotationDegrees { get; init; }
    public PdfPageCrop? Crop { get; init; }
    public IReadOnlyList<PdfStudioAnnotation> Annotations { get; init; } = [];
}
