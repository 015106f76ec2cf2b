// Stand-in for the PDFiumCore binding, which no registry serves: only the members the Rendering part calls,
// over the native pdfium of the NuGet package bblanchon.PDFium.Linux.
using System.Runtime.InteropServices;

namespace PDFiumCore;

internal static class Native { public const string Library = "pdfium"; }

public static class fpdf_edit
{
    public static int FPDFPageCountObjects(FpdfPageT page) => NativeFPDFPage_CountObjects(page.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFPage_CountObjects")] private static extern int NativeFPDFPage_CountObjects(nint page);
    public static int FPDFPageGenerateContent(FpdfPageT page) => NativeFPDFPage_GenerateContent(page.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFPage_GenerateContent")] private static extern int NativeFPDFPage_GenerateContent(nint page);
    public static FpdfPageobjectT? FPDFPageGetObject(FpdfPageT page, int index) => FpdfPageobjectT.From(NativeFPDFPage_GetObject(page.__Instance, index));
    [DllImport(Native.Library, EntryPoint = "FPDFPage_GetObject")] private static extern nint NativeFPDFPage_GetObject(nint page, int index);
    public static int FPDFPageGetRotation(FpdfPageT page) => NativeFPDFPage_GetRotation(page.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFPage_GetRotation")] private static extern int NativeFPDFPage_GetRotation(nint page);
    public static int FPDFPageObjCountMarks(FpdfPageobjectT page_object) => NativeFPDFPageObj_CountMarks(page_object.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFPageObj_CountMarks")] private static extern int NativeFPDFPageObj_CountMarks(nint page_object);
    public static void FPDFPageObjDestroy(FpdfPageobjectT page_object) => NativeFPDFPageObj_Destroy(page_object.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFPageObj_Destroy")] private static extern void NativeFPDFPageObj_Destroy(nint page_object);
    public static int FPDFPageObjGetBounds(FpdfPageobjectT page_object, ref float left, ref float bottom, ref float right, ref float top) => NativeFPDFPageObj_GetBounds(page_object.__Instance, ref left, ref bottom, ref right, ref top);
    [DllImport(Native.Library, EntryPoint = "FPDFPageObj_GetBounds")] private static extern int NativeFPDFPageObj_GetBounds(nint page_object, ref float left, ref float bottom, ref float right, ref float top);
    public static int FPDFPageObjGetFillColor(FpdfPageobjectT page_object, ref uint R, ref uint G, ref uint B, ref uint A) => NativeFPDFPageObj_GetFillColor(page_object.__Instance, ref R, ref G, ref B, ref A);
    [DllImport(Native.Library, EntryPoint = "FPDFPageObj_GetFillColor")] private static extern int NativeFPDFPageObj_GetFillColor(nint page_object, ref uint R, ref uint G, ref uint B, ref uint A);
    public static int FPDFPageObjGetIsActive(FpdfPageobjectT page_object, ref int active) => NativeFPDFPageObj_GetIsActive(page_object.__Instance, ref active);
    [DllImport(Native.Library, EntryPoint = "FPDFPageObj_GetIsActive")] private static extern int NativeFPDFPageObj_GetIsActive(nint page_object, ref int active);
    public static int FPDFPageObjGetMatrix(FpdfPageobjectT page_object, FS_MATRIX_ matrix) => NativeFPDFPageObj_GetMatrix(page_object.__Instance, matrix.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFPageObj_GetMatrix")] private static extern int NativeFPDFPageObj_GetMatrix(nint page_object, nint matrix);
    public static int FPDFPageObjGetType(FpdfPageobjectT page_object) => NativeFPDFPageObj_GetType(page_object.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFPageObj_GetType")] private static extern int NativeFPDFPageObj_GetType(nint page_object);
    public static int FPDFPageObjSetMatrix(FpdfPageobjectT page_object, FS_MATRIX_ matrix) => NativeFPDFPageObj_SetMatrix(page_object.__Instance, matrix.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFPageObj_SetMatrix")] private static extern int NativeFPDFPageObj_SetMatrix(nint page_object, nint matrix);
    public static int FPDFPageRemoveObject(FpdfPageT page, FpdfPageobjectT page_object) => NativeFPDFPage_RemoveObject(page.__Instance, page_object.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFPage_RemoveObject")] private static extern int NativeFPDFPage_RemoveObject(nint page, nint page_object);
    public static void FPDFPageSetRotation(FpdfPageT page, int rotate) => NativeFPDFPage_SetRotation(page.__Instance, rotate);
    [DllImport(Native.Library, EntryPoint = "FPDFPage_SetRotation")] private static extern void NativeFPDFPage_SetRotation(nint page, int rotate);
    public static FpdfFontT? FPDFTextObjGetFont(FpdfPageobjectT text) => FpdfFontT.From(NativeFPDFTextObj_GetFont(text.__Instance));
    [DllImport(Native.Library, EntryPoint = "FPDFTextObj_GetFont")] private static extern nint NativeFPDFTextObj_GetFont(nint text);
    public static int FPDFTextObjGetFontSize(FpdfPageobjectT text, ref float size) => NativeFPDFTextObj_GetFontSize(text.__Instance, ref size);
    [DllImport(Native.Library, EntryPoint = "FPDFTextObj_GetFontSize")] private static extern int NativeFPDFTextObj_GetFontSize(nint text, ref float size);
    public static FPDF_TEXT_RENDERMODE FPDFTextObjGetTextRenderMode(FpdfPageobjectT text) => (FPDF_TEXT_RENDERMODE)NativeFPDFTextObj_GetTextRenderMode(text.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFTextObj_GetTextRenderMode")] private static extern int NativeFPDFTextObj_GetTextRenderMode(nint text);
    public static int FPDFTextSetText(FpdfPageobjectT text_object, ref ushort text) => NativeFPDFText_SetText(text_object.__Instance, ref text);
    [DllImport(Native.Library, EntryPoint = "FPDFText_SetText")] private static extern int NativeFPDFText_SetText(nint text_object, ref ushort text);
    public static FpdfGlyphpathT? FPDFFontGetGlyphPath(FpdfFontT font, uint glyph, float font_size) => FpdfGlyphpathT.From(NativeFPDFFont_GetGlyphPath(font.__Instance, glyph, font_size));
    [DllImport(Native.Library, EntryPoint = "FPDFFont_GetGlyphPath")] private static extern nint NativeFPDFFont_GetGlyphPath(nint font, uint glyph, float font_size);
    public static FpdfDocumentT? FPDF_CreateNewDocument() => FpdfDocumentT.From(NativeFPDF_CreateNewDocument());
    [DllImport(Native.Library, EntryPoint = "FPDF_CreateNewDocument")] private static extern nint NativeFPDF_CreateNewDocument();
}

public static class fpdf_ppo
{
    public static int FPDF_CopyViewerPreferences(FpdfDocumentT dest_doc, FpdfDocumentT src_doc) => NativeFPDF_CopyViewerPreferences(dest_doc.__Instance, src_doc.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDF_CopyViewerPreferences")] private static extern int NativeFPDF_CopyViewerPreferences(nint dest_doc, nint src_doc);
    public static int FPDF_ImportPagesByIndex(FpdfDocumentT dest, FpdfDocumentT src, ref int page_indices, ulong length, int index) => NativeFPDF_ImportPagesByIndex(dest.__Instance, src.__Instance, ref page_indices, new CULong((nuint)length), index);
    [DllImport(Native.Library, EntryPoint = "FPDF_ImportPagesByIndex")] private static extern int NativeFPDF_ImportPagesByIndex(nint dest, nint src, ref int page_indices, CULong length, int index);
}

public static class fpdf_save
{
    public static int FPDF_SaveAsCopy(FpdfDocumentT document, FPDF_FILEWRITE_ pFileWrite, uint flags) => NativeFPDF_SaveAsCopy(document.__Instance, pFileWrite.__Instance, new CULong((nuint)flags));
    [DllImport(Native.Library, EntryPoint = "FPDF_SaveAsCopy")] private static extern int NativeFPDF_SaveAsCopy(nint document, nint pFileWrite, CULong flags);
}

public static class fpdf_text
{
    public static void FPDFTextClosePage(FpdfTextpageT text_page) => NativeFPDFText_ClosePage(text_page.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFText_ClosePage")] private static extern void NativeFPDFText_ClosePage(nint text_page);
    public static int FPDFTextCountChars(FpdfTextpageT text_page) => NativeFPDFText_CountChars(text_page.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFText_CountChars")] private static extern int NativeFPDFText_CountChars(nint text_page);
    public static FpdfPageobjectT? FPDFTextGetTextObject(FpdfTextpageT text_page, int index) => FpdfPageobjectT.From(NativeFPDFText_GetTextObject(text_page.__Instance, index));
    [DllImport(Native.Library, EntryPoint = "FPDFText_GetTextObject")] private static extern nint NativeFPDFText_GetTextObject(nint text_page, int index);
    public static uint FPDFTextGetUnicode(FpdfTextpageT text_page, int index) => NativeFPDFText_GetUnicode(text_page.__Instance, index);
    [DllImport(Native.Library, EntryPoint = "FPDFText_GetUnicode")] private static extern uint NativeFPDFText_GetUnicode(nint text_page, int index);
    public static int FPDFTextIsGenerated(FpdfTextpageT text_page, int index) => NativeFPDFText_IsGenerated(text_page.__Instance, index);
    [DllImport(Native.Library, EntryPoint = "FPDFText_IsGenerated")] private static extern int NativeFPDFText_IsGenerated(nint text_page, int index);
    public static FpdfTextpageT? FPDFTextLoadPage(FpdfPageT page) => FpdfTextpageT.From(NativeFPDFText_LoadPage(page.__Instance));
    [DllImport(Native.Library, EntryPoint = "FPDFText_LoadPage")] private static extern nint NativeFPDFText_LoadPage(nint page);
}

public static class fpdf_transformpage
{
    public static int FPDFClipPathCountPaths(FpdfClippathT clip_path) => NativeFPDFClipPath_CountPaths(clip_path.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFClipPath_CountPaths")] private static extern int NativeFPDFClipPath_CountPaths(nint clip_path);
    public static FpdfClippathT? FPDFPageObjGetClipPath(FpdfPageobjectT page_object) => FpdfClippathT.From(NativeFPDFPageObj_GetClipPath(page_object.__Instance));
    [DllImport(Native.Library, EntryPoint = "FPDFPageObj_GetClipPath")] private static extern nint NativeFPDFPageObj_GetClipPath(nint page_object);
}

public static class fpdfview
{
    public static FpdfBitmapT? FPDFBitmapCreate(int width, int height, int alpha) => FpdfBitmapT.From(NativeFPDFBitmap_Create(width, height, alpha));
    [DllImport(Native.Library, EntryPoint = "FPDFBitmap_Create")] private static extern nint NativeFPDFBitmap_Create(int width, int height, int alpha);
    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => NativeFPDFBitmap_Destroy(bitmap.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFBitmap_Destroy")] private static extern void NativeFPDFBitmap_Destroy(nint bitmap);
    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color) => NativeFPDFBitmap_FillRect(bitmap.__Instance, left, top, width, height, new CULong((nuint)color));
    [DllImport(Native.Library, EntryPoint = "FPDFBitmap_FillRect")] private static extern int NativeFPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, CULong color);
    public static nint FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => NativeFPDFBitmap_GetBuffer(bitmap.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFBitmap_GetBuffer")] private static extern nint NativeFPDFBitmap_GetBuffer(nint bitmap);
    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => NativeFPDFBitmap_GetStride(bitmap.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDFBitmap_GetStride")] private static extern int NativeFPDFBitmap_GetStride(nint bitmap);
    public static void FPDF_CloseDocument(FpdfDocumentT document) => NativeFPDF_CloseDocument(document.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDF_CloseDocument")] private static extern void NativeFPDF_CloseDocument(nint document);
    public static void FPDF_ClosePage(FpdfPageT page) => NativeFPDF_ClosePage(page.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDF_ClosePage")] private static extern void NativeFPDF_ClosePage(nint page);
    public static int FPDF_DeviceToPage(FpdfPageT page, int start_x, int start_y, int size_x, int size_y, int rotate, int device_x, int device_y, ref double page_x, ref double page_y) => NativeFPDF_DeviceToPage(page.__Instance, start_x, start_y, size_x, size_y, rotate, device_x, device_y, ref page_x, ref page_y);
    [DllImport(Native.Library, EntryPoint = "FPDF_DeviceToPage")] private static extern int NativeFPDF_DeviceToPage(nint page, int start_x, int start_y, int size_x, int size_y, int rotate, int device_x, int device_y, ref double page_x, ref double page_y);
    public static int FPDF_GetPageCount(FpdfDocumentT document) => NativeFPDF_GetPageCount(document.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDF_GetPageCount")] private static extern int NativeFPDF_GetPageCount(nint document);
    public static double FPDF_GetPageHeight(FpdfPageT page) => NativeFPDF_GetPageHeight(page.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDF_GetPageHeight")] private static extern double NativeFPDF_GetPageHeight(nint page);
    public static double FPDF_GetPageWidth(FpdfPageT page) => NativeFPDF_GetPageWidth(page.__Instance);
    [DllImport(Native.Library, EntryPoint = "FPDF_GetPageWidth")] private static extern double NativeFPDF_GetPageWidth(nint page);
    public static void FPDF_InitLibrary() => NativeFPDF_InitLibrary();
    [DllImport(Native.Library, EntryPoint = "FPDF_InitLibrary")] private static extern void NativeFPDF_InitLibrary();
    public static FpdfDocumentT? FPDF_LoadDocument(string file_path, string? password) => FpdfDocumentT.From(NativeFPDF_LoadDocument(file_path, password));
    [DllImport(Native.Library, EntryPoint = "FPDF_LoadDocument")] private static extern nint NativeFPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string? file_path, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    public static FpdfDocumentT? FPDF_LoadMemDocument64(nint data_buf, ulong size, string? password) => FpdfDocumentT.From(NativeFPDF_LoadMemDocument64(data_buf, (nuint)size, password));
    [DllImport(Native.Library, EntryPoint = "FPDF_LoadMemDocument64")] private static extern nint NativeFPDF_LoadMemDocument64(nint data_buf, nuint size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int page_index) => FpdfPageT.From(NativeFPDF_LoadPage(document.__Instance, page_index));
    [DllImport(Native.Library, EntryPoint = "FPDF_LoadPage")] private static extern nint NativeFPDF_LoadPage(nint document, int page_index);
    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags) => NativeFPDF_RenderPageBitmap(bitmap.__Instance, page.__Instance, start_x, start_y, size_x, size_y, rotate, flags);
    [DllImport(Native.Library, EntryPoint = "FPDF_RenderPageBitmap")] private static extern void NativeFPDF_RenderPageBitmap(nint bitmap, nint page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);
}
