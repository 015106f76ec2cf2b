namespace Belsarel.Rentalor.Core;

public sealed record PdfContentObjectReference(int PageIndex, int ObjectIndex, PdfContentObjectKind Kind, string Fingerprint);
