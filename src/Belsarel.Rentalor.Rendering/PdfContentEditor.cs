/*
 * Inspects and edits individual text and image objects on PDF pages through the native Pdfium
 * library, and strips OCR output down to its invisible text. InspectPageAsync and ApplyAsync both
 * load the source through ReadSourceAsync, which enforces size, page-count and unit limits, and
 * then hold PdfiumPdfRenderer.NativeGate for all native work. InspectPageAsync returns object
 * descriptions, each carrying a fingerprint, along with the SHA-256 of the source bytes.
 * ApplyAsync requires that same hash and matching fingerprints, so a plan only applies to the
 * exact bytes it was built from. EditCore applies the edits, saves, reopens the result and
 * compares the surviving objects on each edited page before any output file is written.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Security.Cryptography;
using System.Text;
using Belsarel.Rentalor.Core;
using PDFiumCore;

namespace Belsarel.Rentalor.Rendering;

/// <summary>Direct PDF object editing through Pdfium; unchanged objects stay untouched.</summary>
public sealed class PdfContentEditor
{
    /// <summary>
    /// Upper size limit of 200 MiB, used both for the source file and for the bytes Pdfium writes
    /// back in Save.
    /// </summary>
    private const int MaximumBytes = 200 * 1024 * 1024;
    /// <summary>
    /// Pdfium page object type codes. ReadObjects only describes these two types, and the same
    /// numeric value is cast to PdfContentObjectKind.
    /// </summary>
    private const int TextObject = 1;
    private const int ImageObject = 3;

    /// <summary>
    /// Returns the page size, a description of each described text or image object, and the hex
    /// SHA-256 of the file, so ApplyAsync can later reject a plan made against different bytes.
    /// Objects of other types are read but dropped here because ReadObjects leaves their
    /// Description null.
    /// </summary>
    public Task<PdfContentPage> InspectPageAsync(string sourcePath, int pageIndex, CancellationToken token = default) =>
        Task.Run(async () =>
        {
            var bytes = await ReadSourceAsync(sourcePath, token).ConfigureAwait(false);
            // Native calls go through the shared gate, and the finally releases it even when
            // opening the page or reading objects throws.
            await PdfiumPdfRenderer.NativeGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                using var document = new NativeDocument(bytes);
                using var page = document.OpenPage(pageIndex);
                var map = PageMap.Create(page.Handle);
                // Each reference keeps its index among all page objects, not its position in this
                // filtered array, so EditCore can look it up directly in its own unfiltered list.
                var objects = ReadObjects(page.Handle, pageIndex, map, token)
                    .Where(value => value.Description is not null)
                    .Select(value => value.Description!)
                    .ToArray();
                return new PdfContentPage(
                    Convert.ToHexString(SHA256.HashData(bytes)),
                    pageIndex, map.Width, map.Height, Array.AsReadOnly(objects));
            }
            finally { PdfiumPdfRenderer.NativeGate.Release(); }
        }, token);

    /// <summary>
    /// Applies a plan to a fresh read of the source and writes the result to a new file at
    /// outputPath. The hash comparison rejects the plan if the source bytes differ from those that
    /// were inspected.
    /// </summary>
    public Task ApplyAsync(string sourcePath, string outputPath, PdfContentEditPlan plan, CancellationToken token = default) =>
        Task.Run(async () =>
        {
            ArgumentNullException.ThrowIfNull(plan);
            var bytes = await ReadSourceAsync(sourcePath, token).ConfigureAwait(false);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), plan.SourceSha256, StringComparison.Ordinal))
                throw new UserOperationException("A PDF megváltozott a kijelölés óta. Töltsd be újra, mielőtt elmented a szerkesztést.");
            // The gate is held only while Pdfium works in EditCore; writing the file happens after
            // it is released.
            await PdfiumPdfRenderer.NativeGate.WaitAsync(token).ConfigureAwait(false);
            byte[] edited;
            try { edited = EditCore(bytes, plan, token); }
            finally { PdfiumPdfRenderer.NativeGate.Release(); }
            // A cancellation between editing and writing leaves no output file behind.
            token.ThrowIfCancellationRequested();
            // GetFullPath makes a bare file name resolve to the current directory instead of an
            // empty directory name before the parent directory is leased for the write.
            using var parentLease = new RedactionSourceLease(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, true);
            bool created = false;
            try
            {
                // CreateNew makes the call fail rather than overwrite an existing file. In that
                // case created stays false, and the catch leaves the existing file alone.
                using (var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    await output.WriteAsync(edited, token).ConfigureAwait(false);
                    // Flush(true) asks the OS to write through to disk before the method
                    // completes.
                    output.Flush(true);
                }
                // A cancellation arriving after the write still counts as a failure, so the catch
                // deletes the finished file.
                token.ThrowIfCancellationRequested();
            }
            catch
            {
                if (created && File.Exists(outputPath)) File.Delete(outputPath);
                throw;
            }
        }, token);

    /// <summary>
    /// Reads the whole file into memory and validates it with PdfSharp before any native code sees
    /// it. The file must be between 1 byte and MaximumBytes, pass PdfStudioProcessor validation,
    /// have 1 to 2000 pages, and have no page whose /UserUnit is present and differs from 1.
    /// </summary>
    private static async Task<byte[]> ReadSourceAsync(string path, CancellationToken token)
    {
        using var lease = new RedactionSourceLease(path, false);
        var stream = lease.Stream;
        if (stream.Length is <= 0 or > MaximumBytes)
            throw new UserOperationException("A szerkeszthető PDF legfeljebb 200 MB lehet, és nem lehet üres.");
        // After the size cap the length always fits in an int; checked makes any overflow throw
        // instead of wrapping.
        var bytes = new byte[checked((int)stream.Length)];
        await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        using (var input = new MemoryStream(bytes, writable: false))
        using (var document = PdfReader.Open(input, PdfDocumentOpenMode.Import))
        {
            Belsarel.Rentalor.Pdf.PdfStudioProcessor.ValidateSource(document, false);
            if (document.PageCount is < 1 or > 2000)
                throw new UserOperationException("Egy PDF-ben 1–2000 oldal szerkeszthető.");
            if (document.Pages.Cast<PdfPage>().Any(page =>
                page.Elements.ContainsKey("/UserUnit") && page.Elements.GetReal("/UserUnit") != 1))
                throw new UserOperationException("A PDF egyedi oldalmértékegységet használ; a tartalom szerkesztése még nem támogatott.");
        }
        return bytes;
    }

    /// <summary>
    /// Applies the edits page by page on one in-memory document, then saves and verifies. On each
    /// page, every edit is first validated against a fresh read (index range, matching reference
    /// including the fingerprint, and the permission for each requested action) before anything on
    /// that page changes. Later pages are validated after earlier ones have been edited, but no
    /// bytes are returned unless every page and the verification pass succeed.
    /// </summary>
    private static byte[] EditCore(byte[] bytes, PdfContentEditPlan plan, CancellationToken token)
    {
        using var document = new NativeDocument(bytes);
        // The original page count is compared with the reopened result to catch a save that gained
        // or lost pages.
        int originalPages = fpdfview.FPDF_GetPageCount(document.Handle);
        // For each edited page, this holds the objects expected to survive, in page order, with
        // their state after the edits. The verification pass compares against it.
        var results = new Dictionary<int, List<ObjectState>>();
        foreach (var pageGroup in plan.Edits.GroupBy(edit => edit.Reference.PageIndex))
        {
            token.ThrowIfCancellationRequested();
            // The using ends with the loop body, so each page is closed before the next group
            // opens.
            using var page = document.OpenPage(pageGroup.Key);
            var map = PageMap.Create(page.Handle);
            // Objects are re-read from the current in-memory document, not taken from the
            // inspected snapshot.
            var objects = ReadObjects(page.Handle, pageGroup.Key, map, token);
            foreach (var edit in pageGroup)
            {
                if (edit.Reference.ObjectIndex < 0 || edit.Reference.ObjectIndex >= objects.Count)
                    throw ChangedSelection();
                var description = objects[edit.Reference.ObjectIndex].Description;
                // The freshly built reference embeds a freshly computed Fingerprint, so any change
                // to the object's type, text, font, size, colour, bounds or matrix since
                // inspection makes this comparison fail.
                if (description is null || description.Reference != edit.Reference)
                    throw ChangedSelection();
                // One edit may combine text replacement and a move, and each requested action
                // needs its own permission.
                if ((edit.Delete && !description.CanDelete) || (edit.ReplacementText is not null && !description.CanReplaceText)
                    || ((edit.MoveXPoints != 0 || edit.MoveYPoints != 0) && !description.CanMove))
                    throw new UserOperationException(description.Restriction.Length > 0
                        ? description.Restriction
                        : "Ez a PDF-objektum így nem szerkeszthető.");
            }
            // Second pass, in plan order. A delete skips the rest of the loop body, so any text or
            // move values on a deleted object are ignored.
            foreach (var edit in pageGroup)
            {
                token.ThrowIfCancellationRequested();
                var state = objects[edit.Reference.ObjectIndex];
                if (edit.Delete)
                {
                    if (fpdf_edit.FPDFPageRemoveObject(page.Handle, state.Handle) == 0)
                        throw new UserOperationException("A kijelölt PDF-objektum nem törölhető.");
                    // After removal the page no longer owns the object, so it is destroyed here.
                    // Setting Deleted keeps it out of the expected list.
                    fpdf_edit.FPDFPageObjDestroy(state.Handle);
                    state.Deleted = true;
                    continue;
                }
                if (edit.ReplacementText is not null)
                {
                    // Pdfium takes a null-terminated UTF-16 buffer. Each char becomes one code
                    // unit, so a surrogate pair passes through as two units, and an empty
                    // replacement becomes just the terminator.
                    var units = edit.ReplacementText.Append('\0').Select(c => (ushort)c).ToArray();
                    if (fpdf_edit.FPDFTextSetText(state.Handle, ref units[0]) == 0)
                        throw new UserOperationException("Az eredeti betűtípussal a szöveg nem írható át.");
                    // A fresh text page is built after the change; reading the text back catches
                    // characters the font's encoding cannot hold, and every visible character
                    // must also have a glyph outline, since a subset font reads back right but
                    // draws nothing for a glyph it lacks.
                    using var textPage = new NativeTextPage(page.Handle, token);
                    if (textPage.ReadText(state.Handle) != edit.ReplacementText
                        || edit.ReplacementText.Any(c => !char.IsWhiteSpace(c) && fpdf_edit.FPDFFontGetGlyphPath(fpdf_edit.FPDFTextObjGetFont(state.Handle)!, c, (float)state.FontSize) is null))
                        throw new UserOperationException(
                            "Az eredeti PDF-betűtípus nem tartalmazza az új szöveg minden karakterét. Használj más szöveget vagy szúrj be új szövegelemet.");
                    // The new text becomes the expected text for the verification after saving.
                    state.Text = edit.ReplacementText;
                }
                if (edit.MoveXPoints != 0 || edit.MoveYPoints != 0)
                {
                    // Only the translation entries E and F change; scale, rotation and skew stay
                    // as they were.
                    using var matrix = new FS_MATRIX_();
                    if (fpdf_edit.FPDFPageObjGetMatrix(state.Handle, matrix) == 0)
                        throw new UserOperationException("Az objektum helyzete nem olvasható.");
                    // The move is given in visible points (page as displayed, y downward) and
                    // converted into a page-space delta by PageMap.ToPdfDelta.
                    var (localX, localY) = map.ToPdfDelta(edit.MoveXPoints, edit.MoveYPoints);
                    matrix.E += (float)localX;
                    matrix.F += (float)localY;
                    if (fpdf_edit.FPDFPageObjSetMatrix(state.Handle, matrix) == 0)
                        throw new UserOperationException("Az objektum helyzete nem módosítható.");
                }
                // Bounds are re-read after any change. The object must stay inside the visible
                // page, with 0.1 point of slack, or the whole edit fails.
                state.Bounds = Bounds(state.Handle);
                var visible = map.ToVisible(state.Bounds);
                if (visible.Left < -0.1 || visible.Top < -0.1
                    || visible.Left + visible.Width > map.Width + 0.1 || visible.Top + visible.Height > map.Height + 0.1)
                    throw new UserOperationException("A módosított tartalom kilógna az oldalról. Helyezd beljebb vagy rövidítsd a szöveget.");
            }
            token.ThrowIfCancellationRequested();
            // Regenerating the content stream writes the in-memory object changes into the page;
            // without it, the save would keep the old content.
            if (fpdf_edit.FPDFPageGenerateContent(page.Handle) == 0)
                throw new UserOperationException("A PDF-oldal módosításai nem menthetők.");
            // Only the surviving objects are kept, in order. In the saved file, each later
            // object's index is expected to shift down past every deleted one.
            results[pageGroup.Key] = objects.Where(state => !state.Deleted).ToList();
        }
        // For verification, the saved bytes are reopened as a separate document and each edited
        // page is read again. The object counts must match, and each pair must agree in type,
        // text, font name, font size within 0.01, fill colour, and bounds within 0.1 point. Pages
        // without edits are not compared.
        var edited = Save(document.Handle, token);
        using var result = new NativeDocument(edited);
        if (fpdfview.FPDF_GetPageCount(result.Handle) != originalPages)
            throw new UserOperationException("A szerkesztett PDF oldalszáma megváltozott; a mentés megszakadt.");
        foreach (var expected in results)
        {
            token.ThrowIfCancellationRequested();
            using var page = result.OpenPage(expected.Key);
            var actual = ReadObjects(page.Handle, expected.Key, PageMap.Create(page.Handle), token);
            // The counts differ if any object appeared or vanished during saving.
            if (actual.Count != expected.Value.Count)
                throw InvalidResult();
            for (int i = 0; i < actual.Count; i++)
            {
                var left = expected.Value[i];
                var right = actual[i];
                if (left.Type != right.Type || left.Text != right.Text || !CloseBounds(left.Bounds, right.Bounds)
                    || left.FontName != right.FontName || Math.Abs(left.FontSize - right.FontSize) > 0.01
                    || left.FillColor != right.FillColor)
                    throw InvalidResult();
            }
        }
        token.ThrowIfCancellationRequested();
        return edited;
    }

    /// <summary>
    /// Builds one ObjectState for every object on the page, in Pdfium order, so list positions
    /// equal object indices. Only text and image objects get text, font, colour and a Description.
    /// Other objects keep their defaults and a null Description, and so does any object whose
    /// visible box has no width or height.
    /// </summary>
    private static List<ObjectState> ReadObjects(
        FpdfPageT page, int pageIndex, PageMap map, CancellationToken token)
    {
        int count = fpdf_edit.FPDFPageCountObjects(page);
        // A negative count signals a Pdfium failure, and pages with more than 10000 objects are
        // refused.
        if (count is < 0 or > 10000)
            throw new UserOperationException("Ez az oldal túl sok önálló tartalmi elemet tartalmaz az objektumonkénti szerkesztéshez.");
        // One text page serves every object on the page; NativeTextPage builds its per-object text
        // map on the first ReadText.
        using var textPage = new NativeTextPage(page, token);
        var result = new List<ObjectState>(count);
        for (int index = 0; index < count; index++)
        {
            token.ThrowIfCancellationRequested();
            var handle = fpdf_edit.FPDFPageGetObject(page, index) ?? throw ChangedSelection();
            int type = fpdf_edit.FPDFPageObjGetType(handle);
            var bounds = Bounds(handle);
            var state = new ObjectState(handle, type, bounds);
            result.Add(state);
            if (type is not (TextObject or ImageObject)) continue;
            string text = type == TextObject ? textPage.ReadText(handle) : "";
            var font = type == TextObject ? fpdf_edit.FPDFTextObjGetFont(handle) : null;
            string fontName = font is null ? "" : FontName(font);
            float fontSize = 0;
            if (type == TextObject) fpdf_edit.FPDFTextObjGetFontSize(handle, ref fontSize);
            uint red = 0, green = 0, blue = 0, alpha = 0;
            // The colour is packed with alpha, red, green and blue from the high byte to the low
            // byte, so opaque red (255, 255, 0, 0) gives 0xFFFF0000. ulong.MaxValue marks an
            // unreadable fill colour; no packed value can equal it.
            ulong fillColor = fpdf_edit.FPDFPageObjGetFillColor(handle, ref red, ref green, ref blue, ref alpha) != 0
                ? (ulong)alpha << 24 | (red << 16) | (green << 8) | blue : ulong.MaxValue;
            state.Text = text;
            state.FontName = fontName;
            state.FontSize = fontSize;
            state.FillColor = fillColor;
            var visible = map.ToVisible(bounds);
            if (visible.Width <= 0 || visible.Height <= 0) continue;
            int active = 0;
            bool visibleObject = fpdf_edit.FPDFPageObjGetIsActive(handle, ref active) != 0 && active != 0;
            var clip = fpdf_transformpage.FPDFPageObjGetClipPath(handle);
            bool clipped = clip is not null && fpdf_transformpage.FPDFClipPathCountPaths(clip) >= 0;
            bool tagged = fpdf_edit.FPDFPageObjCountMarks(handle) != 0;
            int renderMode = type == TextObject ? (int)fpdf_edit.FPDFTextObjGetTextRenderMode(handle) : 0;
            // An object counts as visibly drawn only if it is active and has no marks: images
            // always qualify, and text qualifies only with the fill, stroke or fill-and-stroke
            // render mode.
            bool visibleRender = visibleObject && !tagged
                && (type == ImageObject || (renderMode >= (int)FPDF_TEXT_RENDERMODE.FPDF_TEXTRENDERMODE_FILL
                    && renderMode <= (int)FPDF_TEXT_RENDERMODE.FPDF_TEXTRENDERMODE_FILL_STROKE));
            bool safe = visibleRender && !clipped;
            // Exact text also requires a font, a positive size, and 1 to 10000 characters with no
            // control or surrogate characters.
            bool exactText = type == TextObject && safe && font is not null
                && fontSize > 0 && text.Length is > 0 and <= 10000
                && !text.Any(char.IsControl) && !text.Any(char.IsSurrogate);
            // The restriction text is chosen in priority order: not visible, marked, masking
            // render mode, clipped, then text that cannot be replaced. An empty string means no
            // restriction.
            state.Description = new PdfContentObject(
                new PdfContentObjectReference(pageIndex, index, (PdfContentObjectKind)type, Fingerprint(state)),
                visible.Left, visible.Top, visible.Width, visible.Height,
                text, fontName, fontSize, exactText, safe, visibleRender,
                visibleObject ? tagged ? "Az objektumhoz külön PDF-jelölés tartozik; az eredeti tartalom megőrzéséhez itt nem módosítható."
                    : type == TextObject && renderMode is < 0 or > 2
                        ? "A szöveg maszkként vagy rejtett rétegként működik, ezért itt nem módosítható."
                        : clipped ? "Az objektum vágómaszkkal rendelkezik. Törölhető, de a helyzete és szövege itt nem módosítható."
                        : type == TextObject && !exactText ? "Ez a szövegelem nem írható át az eredeti betűtípusával." : ""
                : "Ez az objektum nem látható az oldalon.");
        }
        return result;
    }

    /// <summary>
    /// Uses a two-call pattern. The first call, with no buffer, returns the size including the
    /// terminator, and the second call fills the buffer. A size of 0 or above 4096, or a different
    /// size on the second call, yields an empty name. Reading size-1 bytes as UTF-8 drops the
    /// terminator.
    /// </summary>
    private static string FontName(FpdfFontT font)
    {
        ulong size = FPDFFont_GetBaseFontName(font.__Instance, IntPtr.Zero, 0);
        if (size is 0 or > 4096) return "";
        IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)size);
        try
        {
            return FPDFFont_GetBaseFontName(font.__Instance, buffer, size) != size ? ""
                : System.Runtime.InteropServices.Marshal.PtrToStringUTF8(buffer, (int)size - 1) ?? "";
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Bound directly to the native pdfium export; the font handle is passed as the raw pointer
    /// from __Instance.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("pdfium", EntryPoint = "FPDFFont_GetBaseFontName", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern ulong FPDFFont_GetBaseFontName(nint font, nint buffer, ulong length);

    /// <summary>
    /// Reads an object's axis-aligned box in page space. A failed call or any NaN or infinite edge
    /// throws.
    /// </summary>
    private static NativeBounds Bounds(FpdfPageobjectT handle)
    {
        float left = 0, bottom = 0, right = 0, top = 0;
        if (fpdf_edit.FPDFPageObjGetBounds(handle, ref left, ref bottom, ref right, ref top) == 0
            || new[] { left, bottom, right, top }.Any(value => !float.IsFinite(value)))
            throw new UserOperationException("Az oldal egyik tartalmi elemének helyzete nem olvasható.");
        return new NativeBounds(left, bottom, right, top);
    }

    /// <summary>
    /// Hashes the type, text, font name, font size, fill colour, bounds and six matrix entries with
    /// SHA-256 into a hex string that changes if any of them changes. BinaryWriter prefixes each
    /// string with its length, so adjacent strings cannot run together.
    /// </summary>
    private static string Fingerprint(ObjectState value)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory, Encoding.UTF8, leaveOpen: true);
        writer.Write(value.Type);
        writer.Write(value.Text);
        writer.Write(value.FontName);
        writer.Write(value.FontSize);
        writer.Write(value.FillColor);
        writer.Write(value.Bounds.Left);
        writer.Write(value.Bounds.Bottom);
        writer.Write(value.Bounds.Right);
        writer.Write(value.Bounds.Top);
        using (var matrix = new FS_MATRIX_())
        {
            if (fpdf_edit.FPDFPageObjGetMatrix(value.Handle, matrix) == 0) throw ChangedSelection();
            foreach (float item in new[] { matrix.A, matrix.B, matrix.C, matrix.D, matrix.E, matrix.F })
                writer.Write(item);
        }
        return Convert.ToHexString(SHA256.HashData(memory.ToArray()));
    }

    /// <summary>
    /// Saves the document into memory through Pdfium's callback writer. The callback must not let
    /// exceptions escape into native code, so it stores the exception and returns 0, which reports
    /// a failed write. The stored exception is rethrown afterwards with its original stack trace.
    /// </summary>
    private static byte[] Save(FpdfDocumentT document, CancellationToken token)
    {
        using var result = new MemoryStream();
        Exception? callbackError = null;
        var callback = new Delegates.Func_int___IntPtr___IntPtr_ulong((_, data, size) =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // The running total is checked before copying, so the buffer never grows past
                // MaximumBytes.
                if (size > MaximumBytes || result.Length + (long)size > MaximumBytes)
                    throw new UserOperationException("A szerkesztett PDF meghaladná a 200 MB-os méretet.");
                var chunk = new byte[checked((int)size)];
                System.Runtime.InteropServices.Marshal.Copy(data, chunk, 0, chunk.Length);
                result.Write(chunk);
                return 1;
            }
            catch (Exception exception)
            {
                callbackError = exception;
                return 0;
            }
        });
        using var writer = new FPDF_FILEWRITE_ { Version = 1, WriteBlock = callback };
        int saved = fpdf_save.FPDF_SaveAsCopy(document, writer, 2);
        // KeepAlive keeps the delegate from being collected while native code may still call it.
        GC.KeepAlive(callback);
        if (callbackError is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(callbackError).Throw();
        if (saved == 0 || result.Length == 0) throw new UserOperationException("A szerkesztett PDF nem menthető.");
        return result.ToArray();
    }

    /// <summary>
    /// All four edges must agree within 0.1 point. For example, 10.05 against 10.12 passes, but
    /// 10.0 against 10.2 fails.
    /// </summary>
    private static bool CloseBounds(NativeBounds left, NativeBounds right) =>
        Math.Abs(left.Left - right.Left) <= .1 && Math.Abs(left.Bottom - right.Bottom) <= .1
        && Math.Abs(left.Right - right.Right) <= .1 && Math.Abs(left.Top - right.Top) <= .1;

    private static UserOperationException ChangedSelection() =>
        new("A kijelölt tartalom már nem egyezik a betöltött PDF-fel. Töltsd be újra a dokumentumot.");
    private static UserOperationException InvalidResult() =>
        new("A mentés ellenőrzése eltérést talált a PDF tartalmában. Az eredeti dokumentum változatlan maradt.");

    /// <summary>
    /// Removes every image object from an OCR result, keeping only invisible text, and returns the
    /// saved bytes. Any other object type, or visible text, aborts the call. Objects are walked
    /// from the last index down, so removing one does not shift the indices still to be visited.
    /// </summary>
    internal static Task<byte[]> ExtractHiddenTextAsync(byte[] bytes, CancellationToken token) =>
        Task.Run(async () =>
        {
            await PdfiumPdfRenderer.NativeGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                using var document = new NativeDocument(bytes);
                int pages = fpdfview.FPDF_GetPageCount(document.Handle);
                if (pages is < 1 or > 2000) throw new UserOperationException("Az OCR oldalszáma nem támogatott.");
                for (int pageIndex = 0; pageIndex < pages; pageIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    using var page = document.OpenPage(pageIndex);
                    int count = fpdf_edit.FPDFPageCountObjects(page.Handle);
                    if (count is < 0 or > 100000) throw new UserOperationException("Az OCR túl sok tartalmi elemet készített.");
                    for (int objectIndex = count - 1; objectIndex >= 0; objectIndex--)
                    {
                        token.ThrowIfCancellationRequested();
                        var handle = fpdf_edit.FPDFPageGetObject(page.Handle, objectIndex) ?? throw ChangedSelection();
                        int type = fpdf_edit.FPDFPageObjGetType(handle);
                        if (type == TextObject
                            && fpdf_edit.FPDFTextObjGetTextRenderMode(handle) == global::PDFiumCore.FPDF_TEXT_RENDERMODE.FPDF_TEXTRENDERMODE_INVISIBLE)
                            continue;
                        if (type != ImageObject)
                            throw new UserOperationException("Az OCR eredménye nem kizárólag képet és rejtett szöveget tartalmaz.");
                        if (fpdf_edit.FPDFPageRemoveObject(page.Handle, handle) == 0) throw InvalidResult();
                        fpdf_edit.FPDFPageObjDestroy(handle);
                    }
                    if (fpdf_edit.FPDFPageGenerateContent(page.Handle) == 0) throw InvalidResult();
                }
                return Save(document.Handle, token);
            }
            finally { PdfiumPdfRenderer.NativeGate.Release(); }
        }, token);

    /// <summary>
    /// A mutable per-object snapshot. ReadObjects fills it, EditCore updates Text, Bounds and
    /// Deleted after changes, and verification compares it with a fresh read. The Handle is only
    /// usable while its page and document are open.
    /// </summary>
    private sealed class ObjectState(FpdfPageobjectT handle, int type, NativeBounds bounds)
    {
        public FpdfPageobjectT Handle { get; } = handle;
        public int Type { get; } = type;
        public NativeBounds Bounds { get; set; } = bounds;
        public string Text { get; set; } = "";
        public string FontName { get; set; } = "";
        public double FontSize { get; set; }
        /// <summary>
        /// The default matches the marker ReadObjects uses for an unreadable fill colour.
        /// </summary>
        public ulong FillColor { get; set; } = ulong.MaxValue;
        public bool Deleted { get; set; }
        public PdfContentObject? Description { get; set; }
    }

    private sealed record NativeBounds(float Left, float Bottom, float Right, float Top);
    private sealed record VisibleBounds(double Left, double Top, double Width, double Height);

    /// <summary>
    /// Relates page space to the page as displayed, where visible x runs from 0 to Width across and
    /// y from 0 to Height down. X0,Y0 is the page point under the visible top-left corner, X1,Y1
    /// under the top-right, and X2,Y2 under the bottom-left, each found by mapping device points on
    /// an unrotated 1000x1000 device.
    /// </summary>
    private sealed record PageMap(double Width, double Height, double X0, double Y0, double X1, double Y1, double X2, double Y2)
    {
        public static PageMap Create(FpdfPageT page)
        {
            double width = fpdfview.FPDF_GetPageWidth(page), height = fpdfview.FPDF_GetPageHeight(page);
            double o0x = 0, o0y = 0, ax = 0, ay = 0, bx = 0, by = 0;
            if (!double.IsFinite(width) || !double.IsFinite(height) || width is <= 0 or > 14400 || height is <= 0 or > 14400
                || fpdfview.FPDF_DeviceToPage(page, 0, 0, 1000, 1000, 0, 0, 0, ref o0x, ref o0y) == 0
                || fpdfview.FPDF_DeviceToPage(page, 0, 0, 1000, 1000, 0, 1000, 0, ref ax, ref ay) == 0
                || fpdfview.FPDF_DeviceToPage(page, 0, 0, 1000, 1000, 0, 0, 1000, ref bx, ref by) == 0)
                throw new UserOperationException("A PDF-oldal megjelenítési mérete nem támogatott.");
            return new PageMap(width, height, o0x, o0y, ax, ay, bx, by);
        }
        /// <summary>
        /// A linear map with no offset: moving across the full Width moves by the whole top-edge
        /// vector. On an unrotated 600x800 page, the corners map to (0,800), (600,800) and (0,0),
        /// so moving 10 right and 20 down gives (10, -20).
        /// </summary>
        public (double X, double Y) ToPdfDelta(double dx, double dy)
        {
            return ((X1 - X0) * dx / Width + (X2 - X0) * dy / Height,
                (Y1 - Y0) * dx / Width + (Y2 - Y0) * dy / Height);
        }
        /// <summary>
        /// Inverts the corner map using the 2x2 determinant, and a near-zero determinant throws.
        /// With the same 600x800 page, the page point (600,0) gives the visible point (600,800).
        /// </summary>
        private (double X, double Y) ToVisiblePoint(double x, double y)
        {
            double vx = X1 - X0, vy = Y1 - Y0, wx = X2 - X0, wy = Y2 - Y0;
            double det = vx * wy - vy * wx;
            if (!double.IsFinite(det) || Math.Abs(det) < .0001) throw ChangedSelection();
            return (((x - X0) * wy - (y - Y0) * wx) / det * Width,
                (vx * (y - Y0) - vy * (x - X0)) / det * Height);
        }
        /// <summary>
        /// All four corners are mapped because rotation can change which page edge becomes the
        /// visible left or top; the min and max of the results form the box.
        /// </summary>
        public VisibleBounds ToVisible(NativeBounds bounds)
        {
            var points = new[] { ToVisiblePoint(bounds.Left, bounds.Bottom), ToVisiblePoint(bounds.Right, bounds.Bottom),
                ToVisiblePoint(bounds.Right, bounds.Top), ToVisiblePoint(bounds.Left, bounds.Top) };
            double left = points.Min(point => point.X), top = points.Min(point => point.Y);
            return new VisibleBounds(left, top, points.Max(point => point.X) - left, points.Max(point => point.Y) - top);
        }
    }

    /// <summary>
    /// Pdfium reads the document directly from the caller's array, so the array stays pinned until
    /// Dispose. If loading fails, the pin is released before throwing.
    /// </summary>
    private sealed class NativeDocument : IDisposable
    {
        private System.Runtime.InteropServices.GCHandle pinned;
        public FpdfDocumentT Handle { get; }
        public NativeDocument(byte[] bytes)
        {
            PdfiumPdfRenderer.EnsureInitialized();
            pinned = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
            var document = fpdfview.FPDF_LoadMemDocument64(pinned.AddrOfPinnedObject(), (ulong)bytes.Length, null);
            if (document is null) { pinned.Free(); throw new UserOperationException("A PDF nem nyitható meg szerkesztésre."); }
            Handle = document;
        }
        /// <summary>
        /// An out-of-range index is reported as a changed selection.
        /// </summary>
        public NativePage OpenPage(int index)
        {
            if (index < 0 || index >= fpdfview.FPDF_GetPageCount(Handle)) throw ChangedSelection();
            return new NativePage(fpdfview.FPDF_LoadPage(Handle, index) ?? throw ChangedSelection());
        }
        public void Dispose()
        {
            fpdfview.FPDF_CloseDocument(Handle);
            if (pinned.IsAllocated) pinned.Free();
        }
    }

    private sealed class NativePage(FpdfPageT handle) : IDisposable
    {
        public FpdfPageT Handle { get; } = handle;
        public void Dispose() => fpdfview.FPDF_ClosePage(Handle);
    }

    /// <summary>
    /// Lazily maps each text object's raw pointer to its text. On the first ReadText it walks every
    /// character once, skips characters Pdfium generated and those with no owning object, and
    /// groups the rest by owner. Later calls are dictionary lookups, and an object with no
    /// characters reads as empty.
    /// </summary>
    private sealed class NativeTextPage : IDisposable
    {
        private Dictionary<nint, string>? texts;
        private readonly CancellationToken token;
        public FpdfTextpageT Handle { get; }
        public NativeTextPage(FpdfPageT page, CancellationToken token)
        {
            this.token = token;
            Handle = fpdf_text.FPDFTextLoadPage(page) ?? throw ChangedSelection();
        }
        public string ReadText(FpdfPageobjectT pageObject)
        {
            if (texts is null)
            {
                int count = fpdf_text.FPDFTextCountChars(Handle);
                if (count is < 0 or > 500000) throw new UserOperationException("Az oldal túl sok karaktert tartalmaz a közvetlen szerkesztéshez.");
                var builders = new Dictionary<nint, StringBuilder>();
                for (int index = 0; index < count; index++)
                {
                    // Cancellation is polled once every 64 characters.
                    if ((index & 63) == 0) token.ThrowIfCancellationRequested();
                    if (fpdf_text.FPDFTextIsGenerated(Handle, index) == 1) continue;
                    var owner = fpdf_text.FPDFTextGetTextObject(Handle, index);
                    if (owner is null) continue;
                    if (!builders.TryGetValue(owner.__Instance, out var builder))
                        builders[owner.__Instance] = builder = new StringBuilder();
                    uint value = fpdf_text.FPDFTextGetUnicode(Handle, index);
                    // Values beyond the Unicode range throw; code points above 0xFFFF are appended
                    // as surrogate pairs.
                    if (value > 0x10FFFF) throw ChangedSelection();
                    builder.Append(value <= 0xFFFF ? ((char)value).ToString() : char.ConvertFromUtf32((int)value));
                    if (builder.Length > 100000) throw new UserOperationException("Ez a PDF-szövegelem túl nagy a közvetlen szerkesztéshez.");
                }
                texts = builders.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
            }
            return texts.GetValueOrDefault(pageObject.__Instance, "");
        }
        public void Dispose() => fpdf_text.FPDFTextClosePage(Handle);
    }
}
