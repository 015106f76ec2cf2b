using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.DocumentEdges;
using Belsarel.Rentalor.DocumentPhotos;
using Belsarel.Rentalor.Imaging;
using Belsarel.Rentalor.Ocr;

namespace Belsarel.Rentalor.App;

internal static partial class Program
{
    static partial void JoinImaging()
    {
        Processors.Add(new WicImageProcessor());
        Processors.Add(new ImageWatermarkProcessor());
        Processors.Add(new ScanImageProcessor());
        Processors.Add(new GpsMetadataProcessor());
        Processors.Add(new ImageCompressionProcessor());
        Processors.Add(new ImageInspectionProcessor());
        Processors.Add(new ImageLayoutProcessor());
        // image.collage: the grid processor comes first and hands a studio plan on to the studio processor.
        Processors.Add(new ImageGroupProcessor());
        Processors.Add(new CollageStudioProcessor());
        Processors.Add(new DocumentEdgeProcessor());
        Processors.Add(new DocumentPhotoProcessor());
        Workers["--ocr-worker"] = Workers["--orientation-worker"] = Workers["--ocr-pdf-worker"] = OcrWorker.Run;
        Verbs["document-edges"] = async (a, t) => { var r = await new DocumentEdgeService().AnalyzeAsync(a[0], t); return new { r.SourceWidth, r.SourceHeight, r.SuggestedQuad, r.Confidence, r.Message, r.SourceSha256 }; };
        Verbs["document-photos-preview"] = async (a, t) => { int o = Array.IndexOf(a, "--options"); var p = await new DocumentPhotoProcessor().CreatePreviewAsync((o < 0 ? a : a[..o]).Select(Path.GetFullPath).ToArray(), Options<GroupImageOptions>(o < 0 ? null : a[o + 1]), t); return new { p.Width, p.Height, p.EncodedBytes }; };
    }
}
