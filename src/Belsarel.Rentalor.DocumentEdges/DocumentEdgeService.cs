/*
 * Analyses and corrects perspective in document photos. AnalyzeAsync hashes the source, normalizes
 * it to PNG, scales it to at most 960 px and converts it to grayscale for DocumentContourDetector,
 * then maps any corners it finds back to full resolution. CorrectAsync later rechecks the hash and
 * pixel size and warps the marked region onto an upright rectangle with ImageMagick. It verifies
 * the encoded result before copying it to the output.
 */
using ImageMagick;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using Wpf=System.Windows.Media.Imaging;
using System.Windows.Media;
namespace Belsarel.Rentalor.DocumentEdges;

public sealed class DocumentEdgeService
{
    public Task<DocumentEdgeAnalysis> AnalyzeAsync(string path,CancellationToken token=default)=>Task.Run(async()=>
    {
        using var lease=new VerifiedSourceLease(path);GuardBytes(lease.Stream);var hash=Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(lease.Stream,token));
        using var normalized=await Normalize(path,token);var full=Decode(normalized);
        // Scale keeps the longer side within the detector's 960 px limit: a 4000×3000 photo gets
        // 0.24 and a 960×720 preview, while smaller images stay unscaled.
        int fullWidth=full.PixelWidth,fullHeight=full.PixelHeight;double scale=Math.Min(1,960d/Math.Max(fullWidth,fullHeight));
        Wpf.BitmapSource work=scale<1?new TransformedBitmap(full,new ScaleTransform(scale,scale)):full;
        var preview=new FormatConvertedBitmap(work,PixelFormats.Bgra32,null,0);preview.Freeze();
        int width=preview.PixelWidth,height=preview.PixelHeight;
        var bgra=new byte[width*height*4];preview.CopyPixels(bgra,width*4,0);var gray=new byte[width*height];
        for(int i=0;i<gray.Length;i++)
        {
            if((i&8191)==0)token.ThrowIfCancellationRequested();
            // Integer BT.601 luma with rounding, then alpha composited over white: a=0 gives 255,
            // and a=255 keeps the luma.
            int a=bgra[i*4+3],lum=(299*bgra[i*4+2]+587*bgra[i*4+1]+114*bgra[i*4]+500)/1000;gray[i]=(byte)((lum*a+255*(255-a)+127)/255);
        }
        var result=preview.PixelWidth>=32&&preview.PixelHeight>=32?DocumentContourDetector.Detect(gray,preview.PixelWidth,preview.PixelHeight,token):(null,0);
        // Scaling by (full-1)/(preview-1) maps edge pixel to edge pixel, so x=959 in a 960-wide
        // preview becomes 3999 in a 4000-wide source.
        DocumentPoint ToFullResolution(DocumentPoint p)=>new(p.X*(fullWidth-1)/(preview.PixelWidth-1),p.Y*(fullHeight-1)/(preview.PixelHeight-1));
        var quad=result.Quad is null?null:new DocumentQuad(ToFullResolution(result.Quad.TopLeft),ToFullResolution(result.Quad.TopRight),ToFullResolution(result.Quad.BottomRight),ToFullResolution(result.Quad.BottomLeft));
        return new DocumentEdgeAnalysis(preview,fullWidth,fullHeight,quad,result.Confidence,quad is null?"Nem találtunk megbízható négy dokumentumszélt. Jelöld ki kézzel a sarkokat.":"Négy sarok javasolva. Ellenőrizd és szükség esetén igazítsd a jelölőket.",hash);
    },token);

    public Task CorrectAsync(string sourcePath,Stream output,DocumentEdgeOptions options,Action<double> progress,CancellationToken token=default)=>Task.Run(async()=>
    {
        token.ThrowIfCancellationRequested();
        // Seekable outputs must be empty, and nothing is written until the result has been
        // verified.
        if(!output.CanWrite||output.CanSeek&&output.Length!=0)throw new UserOperationException("Üres, írható kimenet szükséges.");
        if(options.Format is not(ImageOutputFormat.Png or ImageOutputFormat.Jpeg)||options.Quality is<1 or>100)throw new UserOperationException("PNG vagy JPEG és 1–100 közötti minőség szükséges.");
        using var lease=new VerifiedSourceLease(sourcePath);
        GuardBytes(lease.Stream);
        // ToHexString yields uppercase, so the comparison ignores case; a null hash skips the
        // check.
        if(options.SourceSha256 is not null&&!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(lease.Stream,token)).Equals(options.SourceSha256,StringComparison.OrdinalIgnoreCase))throw new UserOperationException("A forrás megváltozott a sarokjelölés óta. Válaszd ki újra a képet.");
        using var normalized=await Normalize(sourcePath,token);
        using var image=new MagickImage(normalized,MagickFormat.Png);
        // A SourceWidth of zero skips the size comparison.
        if(options.SourceWidth!=0&&(image.Width!=options.SourceWidth||image.Height!=options.SourceHeight))throw new UserOperationException("A forrás képmérete eltér a sarokjelöléstől. Válaszd ki újra a képet.");
        // The output rectangle's size comes from Validate, not from the source size.
        var (width,height)=options.Corners.Validate((int)image.Width,(int)image.Height);progress(25);token.ThrowIfCancellationRequested();
        // Transparency is flattened onto white, and the white virtual-pixel method makes areas
        // sampled outside the source come out white.
        image.BackgroundColor=MagickColors.White;image.Alpha(AlphaAction.Remove);image.Alpha(AlphaAction.Off);image.VirtualPixelMethod=VirtualPixelMethod.White;
        var points=options.Corners.Points;
        // Az ImageMagick Perspective a koordinátákat forrás→cél párokban várja:
        // valós dokumentumsarok → kért kimeneti téglalap sarka.
        var coefficients=new[]{points[0].X,points[0].Y,0,0,points[1].X,points[1].Y,width-1,0,points[2].X,points[2].Y,width-1,height-1,points[3].X,points[3].Y,0,height-1};
        // With Bestfit off and a fixed viewport, the result is exactly width×height from the
        // origin, which the decode check below relies on.
        image.Distort(new DistortSettings(DistortMethod.Perspective)
        {
            Bestfit=false,Viewport=new MagickGeometry(0,0,(uint)width,(uint)height)
        },coefficients);
        token.ThrowIfCancellationRequested();progress(70);
        // ResetPage clears the page offset left by the distortion, and Strip drops metadata.
        image.ResetPage();image.Strip();image.Quality=(uint)options.Quality;
        using var encoded=new MemoryStream();image.Write(encoded,options.Format==ImageOutputFormat.Png?MagickFormat.Png:MagickFormat.Jpg);token.ThrowIfCancellationRequested();
        // The encoded bytes are decoded again with WPF to confirm their size before any byte
        // reaches the output.
        encoded.Position=0;var check=BitmapDecoder.Create(encoded,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad).Frames[0];
        if(check.PixelWidth!=width||check.PixelHeight!=height)throw new UserOperationException("A perspektívakorrekció kimeneti mérete eltér a kijelöléstől.");
        progress(99);token.ThrowIfCancellationRequested();encoded.Position=0;await encoded.CopyToAsync(output,token);
    },token);

    /// <summary>
    /// Converts the input to PNG in memory through the WIC processor and enforces sides of at least
    /// 32 px and a 20 megapixel cap. The caller owns the returned stream, which is disposed here
    /// only on failure.
    /// </summary>
    private static async Task<MemoryStream> Normalize(string path,CancellationToken token)
    {
        var memory=new MemoryStream();
        try{
            await new WicImageProcessor().ProcessAsync("image.convert",path,memory,new(){Format=ImageOutputFormat.Png},_=>{},token);memory.Position=0;
            var decoded=Decode(memory);if(decoded.PixelWidth<32||decoded.PixelHeight<32||(long)decoded.PixelWidth*decoded.PixelHeight>20_000_000)throw new UserOperationException("32 px-nél nagyobb, legfeljebb 20 megapixeles állókép szükséges.");
            memory.Position=0;return memory;
        }catch{memory.Dispose();throw;}
    }
    /// <summary>
    /// OnLoad caching decodes immediately so the stream can be reused, and Freeze lets the frame
    /// cross threads.
    /// </summary>
    private static Wpf.BitmapSource Decode(Stream stream){stream.Position=0;var frame=BitmapDecoder.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad).Frames[0];frame.Freeze();return frame;}
    /// <summary>
    /// Accepts from 1 byte to 200 MiB (209,715,200 bytes).
    /// </summary>
    private static void GuardBytes(FileStream stream){if(stream.Length<=0||stream.Length>209_715_200)throw new UserOperationException("A dokumentumfotó legfeljebb 200 MiB lehet.");}
    /// <summary>
    /// Returns a normalized, fully qualified local path. Paths starting with two backslashes,
    /// containing a colon after the drive letter, or on a network drive are rejected.
    /// </summary>
    internal static string LocalPath(string path)
    {
        if(!Path.IsPathFullyQualified(path)||path.Any(char.IsControl))throw new UserOperationException("Teljes helyi fájlelérési út szükséges.");
        path=Path.GetFullPath(path);
        // Csak konkrét meghajtógyökérből tartalmazó helyi fájl. UNC/path obj/device route nem képfile.
        if(path.StartsWith(@"\\",StringComparison.Ordinal)||path.AsSpan(2).Contains(':')||new DriveInfo(Path.GetPathRoot(path)!).DriveType==DriveType.Network)throw new UserOperationException("Helyi fájlt válassz; hálózati vagy eszközelérési út nem használható.");
        return path;
    }
}
