namespace Belsarel.Rentalor.Core;

public sealed record PdfContentEditPlan(int SourceIndex, string SourceSha256, IReadOnlyList<PdfContentEdit> Edits);
