using Belsarel.Rentalor.Core.Engines;
using Belsarel.Rentalor.Extraction;
using Belsarel.Rentalor.Pdf;

namespace Belsarel.Rentalor.App;

internal static partial class Program
{
    static partial void JoinPdf()
    {
        // First, ahead of the PDFium page engine that also claims pdf.merge/split/reorder/rotate (with a studio plan).
        Processors.Insert(0, new PdfSharpProcessor());
        Processors.Add(new PdfImageExtractionProcessor());
        Verbs["pdf-metadata"] = (a, t) => Task.FromResult<object?>(PdfSharpProcessor.ReadMetadata(a[0]));
        Verbs["engines"] = async (a, t) => await Task.WhenAll(Processors.OfType<IToolEngine>()
            .Select(async engine => new { engine.Capability, Availability = await engine.GetAvailabilityAsync(t) }));
    }
}
