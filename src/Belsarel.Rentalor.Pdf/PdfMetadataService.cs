using Belsarel.Rentalor.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Belsarel.Rentalor.Pdf;

/// <summary>Reads the document information fields and strips embedded (XMP and application) metadata.</summary>
public static class PdfMetadataService
{
    public static PdfMetadata ReadMetadata(string sourcePath)
    {
        using var lease = new PdfStudioSourceLease(sourcePath, false);
        if (lease.Stream.Length is <= 0 or > 200L * 1024 * 1024)
            throw new UserOperationException("A PDF mérete 1 bájt és 200 MB között lehet.");
        try
        {
            using var document = PdfReader.Open(lease.Stream, PdfDocumentOpenMode.Import);
            var info = document.Info;
            return new PdfMetadata(info.Title, info.Author, info.Subject, info.Keywords);
        }
        catch (PdfReaderException) { throw new UserOperationException("A PDF sérült, titkosított vagy nem támogatott. Válassz érvényes, titkosítás nélküli PDF-et."); }
    }

    /// <summary>
    /// Removes XMP streams (/Metadata) and application data (/PieceInfo, /LastModified) from every object, so
    /// none of it travels with the pages copied out of the document.
    /// </summary>
    public static void RemoveEmbeddedMetadata(PdfDocument document, CancellationToken token)
    {
        foreach (var dictionary in document.Internals.GetAllObjects().OfType<PdfDictionary>())
        {
            token.ThrowIfCancellationRequested();
            foreach (var key in new[] { "/Metadata", "/PieceInfo", "/LastModified" })
                dictionary.Elements.Remove(key);
        }
    }
}
