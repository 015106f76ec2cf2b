namespace Belsarel.Rentalor.Conversion;

/// <summary>A table detected on one page, as rows of cell text.</summary>
/// <param name="PageIndex">Zero-based page index.</param>
/// <param name="PageWidth">Page width in PDF points.</param>
/// <param name="PageHeight">Page height in PDF points.</param>
/// <param name="Rows">Table rows, each a list of cell texts.</param>
/// <param name="SourceSha256">SHA-256 of the source PDF.</param>
public sealed record PdfTablePreview(
    int PageIndex,
    double PageWidth,
    double PageHeight,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string SourceSha256)
{
    /// <summary>Number of columns, taken from the first row.</summary>
    public int ColumnCount => Rows.Count == 0 ? 0 : Rows[0].Count;
}
