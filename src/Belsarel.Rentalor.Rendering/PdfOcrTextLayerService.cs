/*
 * Makes a scanned PDF searchable by drawing the text layer from a separate OCR result over the
 * original pages, so the original graphics are kept. MergeAsync reads both files and extracts the
 * hidden text from the OCR bytes. It then asks PagesWithTextAsync which original pages already
 * carry text, and only the remaining pages get the matching OCR page drawn on top as a form. The
 * edited document is saved to a new file, reopened, and checked for page and annotation counts; if
 * any step fails after the file was created, the file is deleted.
 */
using System.Runtime.InteropServices;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Pdf;
using PDFiumCore;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Belsarel.Rentalor.Rendering;

/// <summary>Az eredeti PDF grafikáját őrizve OCR-szöveggel teszi kereshetővé.</summary>
public sealed class PdfOcrTextLayerService
{
    public Task MergeAsync(string sourcePath,string ocrPath,string outputPath,CancellationToken token=default)=>Task.Run(async()=>
    {
        using var sourceLease=new RedactionSourceLease(sourcePath,false);
        using var ocrLease=new RedactionSourceLease(ocrPath,false);
        // Each input must be non-empty and at most 200 × 1024 × 1024 = 209,715,200 bytes, which
        // also keeps the int casts of the lengths below in range.
        if(sourceLease.Stream.Length is<=0 or>200L*1024*1024||ocrLease.Stream.Length is<=0 or>200L*1024*1024)throw new UserOperationException("A PDF és az OCR eredménye külön-külön legfeljebb 200 MB lehet.");
        var ocrBytes=new byte[(int)ocrLease.Stream.Length];await ocrLease.Stream.ReadExactlyAsync(ocrBytes,token).ConfigureAwait(false);
        byte[] layerBytes=await PdfContentEditor.ExtractHiddenTextAsync(ocrBytes,token).ConfigureAwait(false);
        using var original=PdfReader.Open(sourceLease.Stream,PdfDocumentOpenMode.Modify);
        PdfStudioProcessor.ValidateSource(original);
        // The import reader and the form each get their own stream over the same layer bytes, so
        // neither depends on the other's read position.
        using var layerStream=new MemoryStream(layerBytes,false);
        using var layerDocument=PdfReader.Open(layerStream,PdfDocumentOpenMode.Import);
        using var formStream=new MemoryStream(layerBytes,false);
        using var form=XPdfForm.FromStream(formStream);
        if(original.PageCount!=layerDocument.PageCount)throw new UserOperationException("Az OCR és az eredeti PDF oldalszáma eltér.");
        // Az OCR-leírókat csak ott töltjük át, ahol az eredeti lap nem tartalmaz kereshető szöveget.
        var sourceBytes=new byte[(int)sourceLease.Stream.Length];sourceLease.Stream.Position=0;await sourceLease.Stream.ReadExactlyAsync(sourceBytes,token).ConfigureAwait(false);
        // PDFium works on a separate byte copy of the source, read after rewinding the stream that
        // PdfReader.Open had already consumed; the returned flags are indexed by page number.
        var sourceText=await PagesWithTextAsync(sourceBytes,token).ConfigureAwait(false);
        for(int index=0;index<original.PageCount;index++)
        {
            token.ThrowIfCancellationRequested();if(sourceText[index])continue;
            PdfPage target=original.Pages[index];var crop=PdfStudioProcessor.ReadPageGeometry(target);var layerCrop=PdfStudioProcessor.ReadPageGeometry(layerDocument.Pages[index]);
            // Aspect ratios must agree within 0.02 absolute: a 612×792 page (0.7727) accepts an
            // OCR page of 2550×3300 (0.7727) but rejects 2550×3000 (0.85).
            if(Math.Abs(crop.Width/crop.Height-(layerCrop.Width/layerCrop.Height))>0.02)throw new UserOperationException("Az OCR-oldal arányai nem egyeznek az eredeti PDF-fel.");
            // XPdfForm page numbers are one-based, so form page index+1 is the OCR counterpart of
            // original page index.
            form.PageNumber=index+1;
            // Append draws after the existing page content, so the OCR layer sits on top of the
            // original graphics; the transform maps the visible box into page graphics
            // coordinates, and the form is stretched to the visible width and height.
            using var graphics=XGraphics.FromPdfPage(target,XGraphicsPdfPageOptions.Append);
            graphics.MultiplyTransform(PdfStudioProcessor.VisibleToGraphics(crop,target.Height.Point));
            graphics.DrawImage(form,0,0,crop.Width,crop.Height);
        }
        token.ThrowIfCancellationRequested();
        // Annotation counts per page are recorded before saving, so the reopened file can be
        // compared with them page by page.
        int pageCount=original.PageCount;int[] annotationCounts=[.. original.Pages.Cast<PdfPage>().Select(page=>page.Elements.GetArray("/Annots")?.Elements.Count??0)];
        using var destinationLease=new RedactionSourceLease(Path.GetDirectoryName(Path.GetFullPath(outputPath))!,true);
        bool outputCreated=false;
        try
        {
            // CreateNew fails if the output already exists, and outputCreated is set only after
            // the file is created, so the catch never deletes a file this call did not make.
            using(var output=new FileStream(outputPath,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){outputCreated=true;original.Save(output,false);output.Flush(flushToDisk:true);}
            token.ThrowIfCancellationRequested();
            using var verification=PdfReader.Open(outputPath,PdfDocumentOpenMode.Import);
            if(verification.PageCount!=pageCount)throw new UserOperationException("Az OCR PDF ellenőrzése sikertelen.");
            for(int index=0;index<pageCount;index++)if(annotationCounts[index]!=(verification.Pages[index].Elements.GetArray("/Annots")?.Elements.Count??0))throw new UserOperationException("Az OCR PDF megjegyzései nem maradtak meg.");
            token.ThrowIfCancellationRequested();
        }
        catch { if(outputCreated)File.Delete(outputPath);throw; }
    },token);
    /// <summary>PDFium segítségével megállapítja, mely oldalak tartalmaznak kereshető szöveget.</summary>
    private static Task<bool[]> PagesWithTextAsync(byte[] bytes,CancellationToken token)=>Task.Run(async()=>
    {
        await PdfiumPdfRenderer.NativeGate.WaitAsync(token).ConfigureAwait(false);
        GCHandle pinned=default;FpdfDocumentT? document=null;
        try
        {
            PdfiumPdfRenderer.EnsureInitialized();
            pinned=GCHandle.Alloc(bytes,GCHandleType.Pinned);
            document=fpdfview.FPDF_LoadMemDocument64(pinned.AddrOfPinnedObject(),(ulong)bytes.Length,null)??throw new UserOperationException("Az eredeti PDF nem olvasható.");
            int pageCount=fpdfview.FPDF_GetPageCount(document);var result=new bool[pageCount];
            for(int index=0;index<pageCount;index++)
            {
                token.ThrowIfCancellationRequested();var page=fpdfview.FPDF_LoadPage(document,index)??throw new UserOperationException("Az eredeti PDF-oldal nem olvasható.");
                try
                {
                    var textPage=fpdf_text.FPDFTextLoadPage(page)??throw new UserOperationException("Az eredeti PDF szövegrétege nem olvasható.");
                    try{result[index]=fpdf_text.FPDFTextCountChars(textPage)>0;}
                    finally{fpdf_text.FPDFTextClosePage(textPage);}
                }
                finally{fpdfview.FPDF_ClosePage(page);}
            }
            return result;
        }
        finally{if(document is not null)fpdfview.FPDF_CloseDocument(document);if(pinned.IsAllocated)pinned.Free();PdfiumPdfRenderer.NativeGate.Release();}
    },token);
}
