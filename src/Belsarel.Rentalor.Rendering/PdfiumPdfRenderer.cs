/*
 * Renders PDF pages with the native PDFium library: InspectAsync reads page sizes,
 * RenderSinglePageAsync makes one preview PNG, and RenderAsync writes every page as a PNG, JPEG or
 * WebP file. Native access in these methods happens while holding the shared NativeGate semaphore,
 * which also guards the one-time library initialisation, and each loaded document, page and bitmap
 * is closed in a finally block. RenderPage does the rasterisation for both render paths: it copies
 * PDFium's BGRA buffer into a Skia bitmap and encodes it as PNG, and the encoder field then
 * converts it for the other formats.
 */
using System.Runtime.InteropServices;
using PDFiumCore;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Rendering;

/// <summary>PDFium-alapú oldalrenderelés.</summary>
public sealed class PdfiumPdfRenderer
{
    /// <summary>
    /// Set once FPDF_InitLibrary has run; it is read and written only inside EnsureInitialized.
    /// </summary>
    private static bool initialized;
    /// <summary>
    /// Allows one holder at a time; the PDFium calls in this file and in the OCR merge run between
    /// WaitAsync and Release on it.
    /// </summary>
    internal static readonly SemaphoreSlim NativeGate = new(1,1);
    /// <summary>Egyszer inicializálja a natív PDFium-könyvtárat.</summary>
    internal static void EnsureInitialized()
    {
        // The check and the set are not atomic on their own; the callers shown invoke this method
        // only while holding NativeGate.
        if (!initialized)
        {
            fpdfview.FPDF_InitLibrary();
            initialized = true;
        }
    }

    /// <summary>Ellenőrzi a kiválasztott PDF-fájlt, és beolvassa az oldalméreteit.</summary>
    /// <param name="sourcePath">Ellenőrzendő PDF-útvonal.</param>
    /// <param name="token">Megszakítási jel.</param>
    /// <returns>Oldalméretek.</returns>
    public async Task<(double Width,double Height)[]> InspectAsync(string sourcePath,CancellationToken token)
    {
        string source=Path.GetFullPath(sourcePath);
        using var sourceLease=new RedactionSourceLease(source,false);
        // The upper limit is 2^31 bytes (2 GiB); PDFium loads this document by path, so the bytes
        // are not read into an array here.
        if(sourceLease.Stream.Length<=0||sourceLease.Stream.Length>2147483648L)throw new UserOperationException("Az egyesítendő PDF legfeljebb 2 GB lehet.");
        await NativeGate.WaitAsync(token).ConfigureAwait(false);
        FpdfDocumentT? document=null;
        try
        {
            EnsureInitialized();
            document=fpdfview.FPDF_LoadDocument(source,null);
            if(document is null)throw new UserOperationException("A PDF sérült, jelszóval védett vagy nem támogatott.");
            // Page counts outside 1–2000 are rejected before any page is loaded.
            int pages=fpdfview.FPDF_GetPageCount(document);if(pages is <1 or>2000)throw new UserOperationException("A munkatér 1–2000 PDF-oldalt kezelhet.");
            var result=new (double,double)[pages];
            for(int index=0;index<pages;index++)
            {
                token.ThrowIfCancellationRequested();
                var page=fpdfview.FPDF_LoadPage(document,index)??throw new UserOperationException($"A(z) {index+1}. PDF-oldal nem olvasható.");
                try
                {
                    double width=fpdfview.FPDF_GetPageWidth(page),height=fpdfview.FPDF_GetPageHeight(page);
                    // Each side must be 1–14400 points; at 72 points per inch that is at most 200
                    // inches.
                    if(!double.IsFinite(width)||!double.IsFinite(height)||width is<1 or>14400||height is<1 or>14400)throw new UserOperationException("A PDF-oldal látható mérete nem támogatott.");
                    result[index]=(width,height);
                }
                finally{fpdfview.FPDF_ClosePage(page);}
            }
            return result;
        }
        finally{if(document is not null)fpdfview.FPDF_CloseDocument(document);NativeGate.Release();}
    }

    /// <summary>Egy kiválasztott PDF-oldal előnézeti képét készíti el a megadott elforgatással együtt.</summary>
    public async Task<MemoryStream> RenderSinglePageAsync(string sourcePath,int pageIndex,int maximumSide,int clockwiseRotation,CancellationToken token)
    {
        if(pageIndex<0||maximumSide is<64 or>4096||clockwiseRotation is not (0 or 90 or 180 or 270))throw new UserOperationException("Az egyoldalas PDF-előnézet beállítása érvénytelen.");
        string source=Path.GetFullPath(sourcePath);using var sourceLease=new RedactionSourceLease(source,false);
        if(sourceLease.Stream.Length<=0||sourceLease.Stream.Length>2147483648L)throw new UserOperationException("Az előnézeti PDF legfeljebb 2 GB lehet.");
        await NativeGate.WaitAsync(token).ConfigureAwait(false);
        FpdfDocumentT? document=null;
        try
        {
            EnsureInitialized();
            document=fpdfview.FPDF_LoadDocument(source,null);
            if(document is null||pageIndex>=fpdfview.FPDF_GetPageCount(document))throw new UserOperationException("A PDF-oldal nem nyitható meg előnézethez.");
            var page=fpdfview.FPDF_LoadPage(document,pageIndex)??throw new UserOperationException("A PDF-oldal nem olvasható.");
            try
            {
                double width=fpdfview.FPDF_GetPageWidth(page),height=fpdfview.FPDF_GetPageHeight(page);
                if(!double.IsFinite(width)||!double.IsFinite(height)||width<=0||height<=0)throw new UserOperationException("A PDF-oldal mérete érvénytelen.");
                // Picks a render resolution in dpi so the longer side fits maximumSide pixels,
                // clamped to 36–144: for maximumSide 1024 and a 612×792 pt page,
                // floor(1024·72/792)=93, giving ceil(612·93/72)=791 by ceil(792·93/72)=1023
                // pixels.
                double scale=Math.Clamp(Math.Floor(maximumSide*72d/Math.Max(width,height)),36d,144d);
                int bitmapWidth=checked((int)Math.Ceiling(width*scale/72)),bitmapHeight=checked((int)Math.Ceiling(height*scale/72));
                // For 90 or 270 degrees the bitmap dimensions are swapped so the rotated page
                // fills it; clockwiseRotation/90 gives PDFium's 0–3 rotation code.
                if(clockwiseRotation%180!=0)(bitmapWidth,bitmapHeight)=(bitmapHeight,bitmapWidth);
                // RenderPage loads its own handle for the page, and the page opened here is still
                // closed by the finally block.
                return RenderPage(document,pageIndex,bitmapWidth,bitmapHeight,token,annotations:true,rotation:clockwiseRotation/90);
            }
            finally{fpdfview.FPDF_ClosePage(page);}
        }
        finally{if(document is not null)fpdfview.FPDF_CloseDocument(document);NativeGate.Release();}
    }

    /// <summary>PDF-oldalakat PDFium segítségével bitmapelt formátumba renderel.</summary>
    /// <remarks>Az oldalak rasztert kapnak; a szöveg nem másolható ki belőlük.</remarks>
    public async Task<DocumentResult> RenderAsync(string sourcePath,string temporaryOutput,PdfRasterOptions options,Action<double> progress,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if(options.Dpi is <36 or>300||options.Quality is <1 or>100||options.Format is not (ImageOutputFormat.Png or ImageOutputFormat.Jpeg or ImageOutputFormat.Webp))
            throw new UserOperationException("A felbontás 36–300 DPI, a minőség 1–100, a formátum PNG, JPEG vagy WebP lehet.");
        using FileStream source=new(sourcePath,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(source.Length<=0||source.Length>200L*1024*1024)throw new UserOperationException("A PDF mérete legfeljebb 200 MB lehet, és nem lehet üres.");
        // The 200 MB check above keeps this int cast in range; the bytes stay in memory because
        // PDFium later reads them from a pinned array.
        byte[] bytes=new byte[checked((int)source.Length)];
        await source.ReadExactlyAsync(bytes,token).ConfigureAwait(false);
        int expectedPages;
        // PdfSharp validates the file and counts pages first; studio sources must have exactly one
        // page.
        using(MemoryStream input=new(bytes,false))
        using(var estimator=PdfReader.Open(input,PdfDocumentOpenMode.Import))
        {
            if(options.StudioSource)Pdf.PdfStudioProcessor.ValidateSource(estimator,requireExactlyOnePage:true);else Pdf.PdfSharpProcessor.ValidateSource(estimator,false);
            expectedPages=estimator.PageCount;
            if(expectedPages<1||expectedPages>2000)throw new UserOperationException("Egy feladatban 1–2000 PDF-oldal dolgozható fel.");
        }
        token.ThrowIfCancellationRequested();
        await NativeGate.WaitAsync(token).ConfigureAwait(false);
        GCHandle pinned=default;FpdfDocumentT? document=null;
        try
        {
            EnsureInitialized();
            // Pinning keeps the garbage collector from moving the array while PDFium holds its
            // address; the pin is freed only after the document is closed.
            pinned=GCHandle.Alloc(bytes,GCHandleType.Pinned);
            document=fpdfview.FPDF_LoadMemDocument64(pinned.AddrOfPinnedObject(),(ulong)bytes.Length,null);
            // A page count that differs from PdfSharp's also ends the job, under the same message
            // as a protected file.
            if(document is null||fpdfview.FPDF_GetPageCount(document)!=expectedPages)throw new UserOperationException("A PDF oldalszáma vagy védelme nem megfelelő.");
            var sizes=new (int Width,int Height)[expectedPages];long totalPixels=0;
            for(int index=0;index<expectedPages;index++)
            {
                token.ThrowIfCancellationRequested();var page=fpdfview.FPDF_LoadPage(document,index)??throw new UserOperationException("A PDF-oldal nem olvasható.");
                try
                {
                    // Pixel sizes are points × dpi / 72, rounded up after subtracting 0.001 so
                    // float noise does not add a pixel: at 150 dpi a 612×792 page gives exactly
                    // 1275×1650, about 2.1 megapixels.
                    double width=Math.Ceiling(fpdfview.FPDF_GetPageWidth(page)*options.Dpi/72.0-0.001),height=Math.Ceiling(fpdfview.FPDF_GetPageHeight(page)*options.Dpi/72.0-0.001);
                    if(!double.IsFinite(width)||!double.IsFinite(height)||width<1||height<1||width>40000000||height>40000000||width*height>40000000)
                        throw new UserOperationException("Egy oldalkép legfeljebb 40 megapixel lehet. Csökkentse a DPI értékét.");
                    // All sizes are checked before any file is written, so a job over the
                    // 40-megapixel page limit or the 200-megapixel total leaves no output pages.
                    totalPixels+=(long)(width*height);if(totalPixels>200_000_000L)throw new UserOperationException("Egy feladatban összesen legfeljebb 200 megapixel készíthető. Bontsa kisebb részekre a PDF-et vagy csökkentse a DPI-t.");
                    sizes[index]=((int)width,(int)height);
                }
                finally{fpdfview.FPDF_ClosePage(page);}
            }
            string extension=options.Format switch{ImageOutputFormat.Jpeg=>".jpg",ImageOutputFormat.Webp=>".webp",_=>".png"};
            for(int index=0;index<expectedPages;index++)
            {
                // Studio sources are rendered with annotations and others without; rotation is
                // always 0 here.
                token.ThrowIfCancellationRequested();using var png=RenderPage(document,index,sizes[index].Width,sizes[index].Height,token,options.StudioSource,0);
                string outputPath=Path.Combine(temporaryOutput,$"oldal_{index+1:D4}{extension}");
                if(options.Format==ImageOutputFormat.Png)
                {
                    using var output=new FileStream(outputPath,FileMode.CreateNew,FileAccess.Write,FileShare.None);
                    await png.CopyToAsync(output,token).ConfigureAwait(false);
                    output.Flush(flushToDisk:true);
                }
                else
                {
                    // Non-PNG output goes through a uniquely named temporary PNG in the same
                    // folder, which the finally block removes whether or not the conversion
                    // succeeds.
                    string temporaryPng=Path.Combine(temporaryOutput,$".render-{Guid.NewGuid():N}.png");
                    try
                    {
                        using(var intermediate=new FileStream(temporaryPng,FileMode.CreateNew,FileAccess.Write,FileShare.None))await png.CopyToAsync(intermediate,token).ConfigureAwait(false);
                        using var output=new FileStream(outputPath,FileMode.CreateNew,FileAccess.Write,FileShare.None);
                        var encoderOptions=new ImageOptions{Format=options.Format,Quality=options.Quality,WebpLossless=true};
                        await encoder.ProcessAsync("image.convert",temporaryPng,output,encoderOptions,_=>{},token).ConfigureAwait(false);
                        output.Flush(flushToDisk:true);
                    }
                    finally{if(File.Exists(temporaryPng))File.Delete(temporaryPng);}
                }
                // Progress runs from 10 to 99 percent across the pages: with 4 pages it reports
                // 32.25 after the first and 99 after the last.
                token.ThrowIfCancellationRequested();progress(10d+(89d*(index+1)/expectedPages));
            }
            return new DocumentResult(expectedPages);
        }
        finally{if(document is not null)fpdfview.FPDF_CloseDocument(document);if(pinned.IsAllocated)pinned.Free();NativeGate.Release();}
    }

    /// <summary>
    /// Returns a read-only PNG stream of the page at the given pixel size; the caller owns the
    /// stream, while the page and bitmap are released here.
    /// </summary>
    private static MemoryStream RenderPage(FpdfDocumentT document,int index,int width,int height,CancellationToken token,bool annotations=false,int rotation=0)
    {
        var page=fpdfview.FPDF_LoadPage(document,index)??throw new UserOperationException("A PDF-oldal nem olvasható.");
        FpdfBitmapT? bitmap=null;
        try
        {
            bitmap=fpdfview.FPDFBitmapCreate(width,height,1)??throw new UserOperationException("Az oldalkép memóriája nem foglalható le.");
            // The bitmap is filled with opaque white first, so transparent page areas render
            // white.
            fpdfview.FPDFBitmapFillRect(bitmap,0,0,width,height,0xFFFFFFFFu);
            // The last argument is PDFium's render flags, where 1 draws annotations.
            fpdfview.FPDF_RenderPageBitmap(bitmap,page,0,0,width,height,rotation,annotations?1:0);
            token.ThrowIfCancellationRequested();
            int stride=fpdfview.FPDFBitmapGetStride(bitmap);
            using var skBitmap=new SKBitmap(new SKImageInfo(width,height,SKColorType.Bgra8888,SKAlphaType.Opaque));
            // PDFium's stride and Skia's RowBytes can differ, so each row is copied separately
            // through a managed buffer of width × 4 bytes, which holds the BGRA pixels without
            // padding.
            var rowBuffer=new byte[checked(width*4)];
            for(int row=0;row<height;row++)
            {
                token.ThrowIfCancellationRequested();System.Runtime.InteropServices.Marshal.Copy(fpdfview.FPDFBitmapGetBuffer(bitmap)+(row*stride),rowBuffer,0,rowBuffer.Length);
                System.Runtime.InteropServices.Marshal.Copy(rowBuffer,0,skBitmap.GetPixels()+(row*skBitmap.RowBytes),rowBuffer.Length);
            }
            using var image=SKImage.FromBitmap(skBitmap);using var data=image.Encode(SKEncodedImageFormat.Png,100);
            return new MemoryStream(data.ToArray(),false);
        }
        finally{if(bitmap is not null)fpdfview.FPDFBitmapDestroy(bitmap);fpdfview.FPDF_ClosePage(page);}
    }

    /// <summary>
    /// Converts the intermediate PNG to JPEG or WebP in RenderAsync.
    /// </summary>
    private readonly IFileProcessor encoder=new Imaging.WicImageProcessor();
}
