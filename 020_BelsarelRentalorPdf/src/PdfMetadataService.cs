using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Pdf;

public static class PdfMetadataService
{
    public static PdfMetadata ReadMetadata(string sourcePath) => throw new NotImplementedException();
    public static void RemoveEmbeddedMetadata(PdfSharp.Pdf.PdfDocument document, CancellationToken token) => throw new NotImplementedException();
}
