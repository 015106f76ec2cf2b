namespace Belsarel.Rentalor.Core;

public sealed record PdfContentPage(string SourceSha256, int PageIndex, double Width, double Height, IReadOnlyList<PdfContentObject> Objects);
