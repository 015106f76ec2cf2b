using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Pdf;

public sealed class PdfStudioProcessor : IDocumentProcessor
{
    public static void ValidateSource(PdfSharp.Pdf.PdfDocument document, bool requireExactlyOnePage = false) => throw new NotImplementedException();
    public static PdfStudioPageGeometry ReadPageGeometry(PdfSharp.Pdf.PdfPage page) => throw new NotImplementedException();
    public static PdfSharp.Drawing.XMatrix VisibleToGraphics(PdfStudioPageGeometry geometry, double pageHeight) => throw new NotImplementedException();
    public bool CanProcess(string toolId) => throw new NotImplementedException();
    public bool ProducesDirectory(string toolId) => throw new NotImplementedException();
    public Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput, PdfOptions options, Action<double> progress, CancellationToken token) => throw new NotImplementedException();
}
