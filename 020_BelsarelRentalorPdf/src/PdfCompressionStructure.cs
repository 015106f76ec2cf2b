using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Pdf;

internal sealed class PdfCompressionStructure
{
    public static PdfCompressionStructure Capture(PdfSharp.Pdf.PdfDocument document, CancellationToken token) => throw new NotImplementedException();
    public static void Verify(PdfSharp.Pdf.PdfDocument document, PdfCompressionStructure expected, CancellationToken token) => throw new NotImplementedException();
}
