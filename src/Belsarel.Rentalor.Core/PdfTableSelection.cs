namespace Belsarel.Rentalor.Core;

public sealed record PdfTableSelection(int PageIndex, double LeftRatio, double TopRatio, double WidthRatio, double HeightRatio);
