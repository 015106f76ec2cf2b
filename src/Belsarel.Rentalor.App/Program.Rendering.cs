using System.Text.Json;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Pdf;
using Belsarel.Rentalor.Rendering;

namespace Belsarel.Rentalor.App;

internal static partial class Program
{
    // pdf-inspect <pdf> | pdf-render-page <pdf> <page index> <max side> <rotation> <output.png> | pdf-render <pdf> <folder> [raster options json]
    // pdf-content-inspect <pdf> <page index> | pdf-content-apply <pdf> <output> <edit plan json> | pdf-ocr-merge <pdf> <ocr pdf> <output>
    static partial void JoinRendering()
    {
        Processors.Add(new PdfArchiveProcessor());
        Processors.Add(new PdfComparisonProcessor());
        Processors.Add(new PdfEditableStudioProcessor(new PdfStudioProcessor()));
        Processors.Add(new PdfiumMergeProcessor());
        Verbs["pdf-inspect"] = async (a, t) => (await new PdfiumPdfRenderer().InspectAsync(a[0], t)).Select(size => new { size.Width, size.Height });
        Verbs["pdf-render-page"] = async (a, t) =>
        {
            using var png = await new PdfiumPdfRenderer().RenderSinglePageAsync(a[0], int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]), t);
            await using (var output = new FileStream(a[4], FileMode.CreateNew, FileAccess.Write)) await png.CopyToAsync(output, t);
            return a[4];
        };
        Verbs["pdf-render"] = async (a, t) => await new PdfiumPdfRenderer().RenderAsync(a[0], a[1], Options<PdfRasterOptions>(a.Length > 2 ? a[2] : null), value => Console.Error.WriteLine($"{value:0.#}%"), t);
        Verbs["pdf-content-inspect"] = async (a, t) => await new PdfContentEditor().InspectPageAsync(a[0], int.Parse(a[1]), t);
        Verbs["pdf-content-apply"] = async (a, t) => { await new PdfContentEditor().ApplyAsync(a[0], a[1], JsonSerializer.Deserialize<PdfContentEditPlan>(a[2], Json)!, t); return a[1]; };
        Verbs["pdf-ocr-merge"] = async (a, t) => { await new PdfOcrTextLayerService().MergeAsync(a[0], a[1], a[2], t); return a[2]; };
    }
}
