namespace Belsarel.Rentalor.Conversion;

/// <summary>A run of text on a row, bounded horizontally in PDF points.</summary>
/// <param name="Left">Left edge in PDF points.</param>
/// <param name="Right">Right edge in PDF points.</param>
/// <param name="Text">Cell text.</param>
internal sealed record ExtractedCell(double Left, double Right, string Text);

/// <summary>A text row sharing one baseline.</summary>
/// <param name="Baseline">Row baseline in PDF points.</param>
/// <param name="Cells">Cells on the row.</param>
internal sealed record ExtractedRow(double Baseline, IReadOnlyList<ExtractedCell> Cells);

/// <summary>An image placed on a page, with its encoded bytes.</summary>
internal sealed record ExtractedImage(
    double Left,
    double Bottom,
    double Right,
    double Top,
    byte[] Data,
    string Extension,
    string ContentType);

/// <summary>One page's text rows and images.</summary>
internal sealed record ExtractedPage(
    int Number,
    double Width,
    double Height,
    IReadOnlyList<ExtractedRow> Rows,
    IReadOnlyList<ExtractedImage> Images);
