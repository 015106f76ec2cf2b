namespace Belsarel.Rentalor.Core;

public sealed record PdfContentEdit(PdfContentObjectReference Reference, bool Delete, string? ReplacementText, double MoveXPoints, double MoveYPoints);
