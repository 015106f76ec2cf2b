/*
 * Exposes perspective correction as a file-processor tool. GetOutputSuffix validates the tool id
 * and the PNG/JPEG choice, and ProcessAsync reuses it as a check. ProcessAsync then validates the
 * marked corners' source size and hash before handing a DocumentEdgeOptions to
 * DocumentEdgeService.CorrectAsync. CreateImageOptions converts in the other direction, from
 * DocumentEdgeOptions to ImageOptions.
 */
using Belsarel.Rentalor.Core;
using System.Threading;
namespace Belsarel.Rentalor.DocumentEdges;
public sealed class DocumentEdgeProcessor:IFileProcessor
{
    public const string ToolId="image.document_edges";
    public bool CanProcess(string toolId)=>toolId==ToolId;
    public string GetOutputSuffix(string toolId,ImageOptions options)
    {
        if(!CanProcess(toolId))throw new UserOperationException("Ismeretlen dokumentumszél-művelet.");
        return options.Format switch{ImageOutputFormat.Png=>".png",ImageOutputFormat.Jpeg=>".jpg",_=>throw new UserOperationException("PNG vagy JPEG kimenetet válassz.")};
    }
    static DocumentPoint Map(DocumentCropPoint p)=>new(p.X,p.Y);
    public Task ProcessAsync(string toolId,string sourcePath,Stream output,ImageOptions options,Action<double> progress,CancellationToken token)
    {
        // Called only for the exceptions it throws on an unknown tool or format.
        GetOutputSuffix(toolId,options);
        var c=options.DocumentCorners??throw new UserOperationException("Előbb jelöld ki és ellenőrizd a dokumentum négy sarkát.");
        // The hash must be exactly 64 hex digits, and 20 million pixels is the same cap that
        // Normalize applies.
        if(c.SourceWidth<32||c.SourceHeight<32||(long)c.SourceWidth*c.SourceHeight>20_000_000||c.SourceSha256?.Length!=64||!c.SourceSha256.All(Uri.IsHexDigit))throw new UserOperationException("A sarokjelölés forrásazonosítója vagy képmérete érvénytelen.");
        // Progress and cancellation are forwarded unchanged to CorrectAsync.
        return new DocumentEdgeService().CorrectAsync(sourcePath,output,new(new(Map(c.TopLeft),Map(c.TopRight),Map(c.BottomRight),Map(c.BottomLeft)),options.Format,options.Quality,c.SourceSha256,c.SourceWidth,c.SourceHeight),progress,token);
    }
    public static ImageOptions CreateImageOptions(DocumentEdgeOptions options)=>new()
    {
        Format=options.Format,Quality=options.Quality,
        DocumentCorners=new(new(options.Corners.TopLeft.X,options.Corners.TopLeft.Y),new(options.Corners.TopRight.X,options.Corners.TopRight.Y),new(options.Corners.BottomRight.X,options.Corners.BottomRight.Y),new(options.Corners.BottomLeft.X,options.Corners.BottomLeft.Y),options.SourceWidth,options.SourceHeight,options.SourceSha256??"")
    };
}
