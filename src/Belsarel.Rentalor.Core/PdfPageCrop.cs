namespace Belsarel.Rentalor.Core;

/// <summary>Margins in points cut from the edges of the page as it is shown (after its rotation).</summary>
public sealed record PdfPageCrop(double Left, double Top, double Right, double Bottom);
