/*
 * Settings for one Excel studio job in workbook or PDF table mode, tied to its source by
 * SourceSha256, with optional edited rows, page layout and a preview artifact path with its hash.
 */
namespace Belsarel.Rentalor.Core;

public sealed record ExcelStudioPlan
{
    public ExcelStudioMode Mode { get; init; }
    public string SourceSha256 { get; init; } = "";
    public PdfTableSelection? TableSelection { get; init; }
    public IReadOnlyList<ExcelCellRow>? EditedRows { get; init; }
    public IReadOnlyList<int> SelectedWorksheetIndexes { get; init; } = [];
    public ExcelPageOrientation Orientation { get; init; }
    public double MarginMillimeters { get; init; }
    public bool FitAllColumns { get; init; }
    public string? PreviewArtifactPath { get; init; }
    public string? PreviewArtifactSha256 { get; init; }
}
