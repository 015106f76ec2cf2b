namespace Belsarel.Rentalor.Core;

public sealed record PdfStudioAnnotation;
