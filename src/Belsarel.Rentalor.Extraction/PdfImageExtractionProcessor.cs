/*
 * Extracts the embedded raster images of one PDF into the output directory, one file per image.
 * The input is read once into a byte array. PdfSharp checks that buffer for validity and page
 * count, and then PdfPig parses the same bytes to enumerate images. Each image's dictionary
 * decides whether its stored JPEG bytes are copied as they are or it is re-encoded as PNG. Any
 * limit breach or unsupported image aborts the whole job with a user-facing exception.
 */
using Belsarel.Rentalor.Core; using Belsarel.Rentalor.Pdf; using PdfSharp.Pdf.IO; using UglyToad.PdfPig; using UglyToad.PdfPig.Content; using UglyToad.PdfPig.Tokens;
namespace Belsarel.Rentalor.Extraction;
public sealed class PdfImageExtractionProcessor : IDocumentProcessor {
    public bool CanProcess(string toolId) => toolId == "pdf.extract_images";
    public bool ProducesDirectory(string toolId) => true;
    public async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput, PdfOptions options, Action<double> progress, CancellationToken token) {
        if (!CanProcess(toolId)||sourcePaths.Count!=1) throw new UserOperationException("Egy PDF szükséges a képek kinyeréséhez.");
        token.ThrowIfCancellationRequested();
        using var source=new FileStream(sourcePaths[0],FileMode.Open,FileAccess.Read,FileShare.Read);
        // The 200 MiB cap (209,715,200 bytes) also keeps the length within int range for the array
        // cast below.
        if(source.Length<=0||source.Length>200L*1024*1024) throw new UserOperationException("A bemeneti PDF legfeljebb 200 MiB lehet és nem lehet üres.");
        var bytes=new byte[(int)source.Length]; await source.ReadExactlyAsync(bytes,token).ConfigureAwait(false);
        // The PdfSharp document is opened in Import mode only for validation and is disposed
        // before PdfPig parses the buffer.
        using(var sourceCheck=new MemoryStream(bytes,false)) using(var checkedDocument=global::PdfSharp.Pdf.IO.PdfReader.Open(sourceCheck,PdfDocumentOpenMode.Import)){ PdfSharpProcessor.ValidateSource(checkedDocument,false);
          int pageTotal=checkedDocument.PageCount; if(pageTotal<1||pageTotal>2000) throw new UserOperationException("Legfeljebb 2000 oldal dolgozható fel."); }
        using var document=PdfDocument.Open(bytes,new ParsingOptions{UseLenientParsing=false}); int count=0; long pixels=0;
        foreach(var page in document.GetPages()) { token.ThrowIfCancellationRequested(); int pageIndex=0;
          // pageIndex restarts on every page so file names number images within their page, while
          // count and pixels accumulate over the whole document. The product is taken as long, so
          // 8000x5000 gives exactly 40,000,000 and passes, while 8001x5000 fails.
          foreach(var image in page.GetImages()){ token.ThrowIfCancellationRequested(); int index=++pageIndex; count++; long current=(long)image.WidthInSamples*image.HeightInSamples; pixels+=current;
            if(count>1000||image.WidthInSamples<1||image.HeightInSamples<1||current>40000000||pixels>200000000) throw new UserOperationException("Legfeljebb 1000 kép, képenként 40 MP és összesen 200 MP nyerhető ki.");
            bool jpeg=ValidateImage(image,page.Number,index); byte[] data;
            // JPEG data is written unchanged, so it must start with the SOI marker FF D8 and end
            // with the EOI marker FF D9 before its segments are checked.
            if(jpeg){ data=image.RawMemory.ToArray(); if(data.Length<4||data[0]!=0xff||data[1]!=0xd8||data[^2]!=0xff||data[^1]!=0xd9) throw Unsupported(page.Number,index); ValidateJpeg(data,image,page.Number,index); }
            else if(!image.TryGetPng(out data)) throw Unsupported(page.Number,index);
            // Page 3, image 2 as JPEG becomes oldal_0003_kep_0002.jpg. CreateNew throws rather
            // than overwrite an existing file, and Flush(true) forces the bytes to disk.
            token.ThrowIfCancellationRequested(); string output=Path.Combine(temporaryOutput,$"oldal_{page.Number:D4}_kep_{index:D4}.{(jpeg?"jpg":"png")}"); using var destination=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None); await destination.WriteAsync(data,token).ConfigureAwait(false); destination.Flush(true);
          }
          // Progress reaches at most 99; page 5 of 10 reports 49.5.
          progress(99.0*page.Number/document.NumberOfPages);
        }
        token.ThrowIfCancellationRequested(); if(count==0) throw new UserOperationException("A PDF nem tartalmaz kinyerhető beágyazott képet.");
        return new DocumentResult(count);
    }
    /// <summary>
    /// Returns true for DCT (JPEG passthrough) and false for Flate (PNG conversion). Abbreviated
    /// inline-image keys CS, F and DP are accepted alongside the full names.
    /// </summary>
    private static bool ValidateImage(IPdfImage image,int page,int index) {
        var d=image.ImageDictionary; bool Has(string key)=>d.Data.ContainsKey(NameToken.Create(key));
        if(image.BitsPerComponent!=8||image.IsImageMask||image.MaskImage is not null||Has("SMask")||Has("Mask")||Has("Matte")||Has("SMaskInData")) throw Unsupported(page,index);
        // Colour spaces given as arrays, such as ICCBased or Indexed, are not NameTokens, become
        // null and are rejected.
        var colorSpace=(d.Data.TryGetValue(NameToken.ColorSpace,out var spaceValue)?spaceValue:d.Data.GetValueOrDefault(NameToken.Create("CS")))as NameToken; if(colorSpace is null||colorSpace.Data is not ("DeviceRGB" or "DeviceGray" or "RGB" or "G")) throw Unsupported(page,index);
        // Only an identity Decode array is allowed: even positions 0 and odd positions 1. RGB [0 1
        // 0 1 0 1] passes, while gray [1 0] is rejected.
        int components=colorSpace.Data is "DeviceRGB" or "RGB"?3:1; if(image.Decode.Count>0&&(image.Decode.Count!=components*2||image.Decode.Where((value,n)=>value!=n%2).Any())) throw Unsupported(page,index);
        // A one-element filter array is unwrapped, and filter chains are rejected.
        IToken? filter=d.Data.GetValueOrDefault(NameToken.Filter)??d.Data.GetValueOrDefault(NameToken.Create("F")); if(filter is ArrayToken values){ if(values.Data.Count!=1) throw Unsupported(page,index); filter=values.Data[0]; }
        if(filter is not NameToken name||name.Data is not ("DCTDecode" or "DCT"or"FlateDecode"or"Fl")) throw Unsupported(page,index);
        bool jpeg=name.Data is "DCTDecode"or"DCT"; if(jpeg&&(Has("DecodeParms")||Has("DP"))) throw Unsupported(page,index); return jpeg;
    }
    private static UserOperationException Unsupported(int page,int image)=>new($"A(z) {page}. oldal {image}. képe nem támogatott színteret, maszkot, bitmélységet vagy kódolást használ. A teljes feladat leállt; egyszerű 8 bites RGB/szürke JPEG és Flate képek támogatottak.");
    private static void ValidateJpeg(byte[] bytes,IPdfImage image,int page,int index){int pos=2;bool frame=false;
        // The loop walks segments after SOI, and each length includes its own two bytes. A
        // baseline or progressive frame (C0/C2) must show 8-bit precision, the image's height,
        // width and component count, and it must appear before SOS (DA). APP2 and APP14 segments
        // and other frame types are rejected, with C4, C8 and CC excluded from that rejection.
        // Running out of data without reaching SOS also rejects the image.
        while(pos+3<bytes.Length){if(bytes[pos++]!=0xff)throw Unsupported(page,index);while(pos<bytes.Length&&bytes[pos]==0xff)pos++;if(pos>=bytes.Length)break;byte marker=bytes[pos++];if(marker==0xda){if(!frame)throw Unsupported(page,index);return;}if(pos+2>bytes.Length)break;int length=(bytes[pos]<<8)|bytes[pos+1];if(length<2||pos+length>bytes.Length)throw Unsupported(page,index);if(marker is 0xe2 or 0xee)throw Unsupported(page,index);if(marker is 0xc0 or 0xc2){ if(length<8)throw Unsupported(page,index);int height=(bytes[pos+3]<<8)|bytes[pos+4],width=(bytes[pos+5]<<8)|bytes[pos+6];int expected=image.ColorSpaceDetails.BaseNumberOfColorComponents;if(bytes[pos+2]!=8||width!=image.WidthInSamples||height!=image.HeightInSamples||bytes[pos+7]!=expected)throw Unsupported(page,index);frame=true;}else if(marker is >=0xc1 and <=0xcf and not 0xc4 and not 0xc8 and not 0xcc)throw Unsupported(page,index);pos+=length;}throw Unsupported(page,index);}
}
