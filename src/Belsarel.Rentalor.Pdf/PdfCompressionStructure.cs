/*
 * Reduces each page to one fingerprint string and compares two documents page by page. Capture
 * records the strings of the source, and Verify checks a re-saved document against them. Verify
 * throws a UserOperationException on a different page count or at the first page whose string
 * differs. Both call the same Describe, so the comparison is exact string equality.
 */
using System.Security.Cryptography;
using Belsarel.Rentalor.Core;
using PdfSharp.Pdf;

namespace Belsarel.Rentalor.Pdf;

/// <summary>
/// What a lossless re-save must keep: the page count and, per page, its boxes, rotation, resource names and the
/// digest of its decoded content streams.
/// </summary>
internal sealed class PdfCompressionStructure
{
    private readonly string[] pages;

    private PdfCompressionStructure(string[] pages) => this.pages = pages;

    public static PdfCompressionStructure Capture(PdfDocument document, CancellationToken token)
    {
        var pages = new string[document.PageCount];
        for (var index = 0; index < pages.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            pages[index] = Describe(document.Pages[index]);
        }
        return new PdfCompressionStructure(pages);
    }

    public static void Verify(PdfDocument document, PdfCompressionStructure expected, CancellationToken token)
    {
        if (document.PageCount != expected.pages.Length)
            throw new UserOperationException("A tömörített PDF oldalszáma eltér az eredetitől. Új fájl nem készült.");
        for (var index = 0; index < expected.pages.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            if (Describe(document.Pages[index]) != expected.pages[index])
                throw new UserOperationException($"A tömörített PDF {index + 1}. oldala eltér az eredetitől. Új fájl nem készült.");
        }
    }

    private static string Describe(PdfPage page)
    {
        using var content = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The digest covers the decoded bytes of each content stream, so re-encoding a stream with
        // another filter keeps the digest, while changed drawing operators change it.
        for (var index = 0; index < page.Contents.Elements.Count; index++)
            if (page.Contents.Elements.GetDictionary(index)?.Stream is { } stream)
                content.AppendData(stream.UnfilteredValue);
        var resources = page.Elements.GetDictionary("/Resources");
        // Resource categories are sorted ordinally, each with its sorted names, e.g.
        // "/Font[/F1,/F2],/XObject[/Im1]"; a category that is not a dictionary gives "[]".
        var names = resources is null ? "" : string.Join(",", resources.Elements.Keys.Order(StringComparer.Ordinal)
            .Select(key => key + "[" + string.Join(",", (resources.Elements.GetDictionary(key)?.Elements.Keys ?? []).Order(StringComparer.Ordinal)) + "]"));
        // The CropBox is read only when present, so a page with an explicit box and one without
        // differ even when the boxes match.
        return $"{page.MediaBox}|{(page.Elements.ContainsKey("/CropBox") ? page.CropBox : "")}|{page.Rotate}|{names}|{Convert.ToHexString(content.GetHashAndReset())}";
    }
}
