/*
 * Converts legacy DOC, XLS and PPT files to PDF in two LibreOffice passes. First,
 * LegacyOfficeDocumentProcessor rewrites the source as DOCX, XLSX or PPTX. Then soffice.com
 * exports that intermediate file to PDF under a fresh profile with macros disabled.
 * LegacyOfficePdfProcessor checks the tool and extension, passes any other input to an optional
 * fallback processor, and runs the conversion on the thread pool. During ConvertAsync,
 * DirectoryLease objects and read-shared handles stay open on the source, output, temporary and
 * engine folders, and on engine files whose SHA-256 digests LibreOfficeRuntimeLease has checked.
 * PdfSharp checks the resulting PDF before it is moved to the output path, and a finally block
 * removes both temporary directories.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Schema;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;
using Belsarel.Rentalor.Pdf;
using Microsoft.Win32.SafeHandles;
using PdfSharp.Pdf.IO;

namespace Belsarel.Rentalor.LegacyOffice;

/// <summary>
/// Holds the lease on the LibreOffice program folder and open read-only handles on the checked
/// engine files for as long as a conversion runs; disposing it releases all of them.
/// </summary>
internal sealed class LibreOfficeRuntimeLease : IDisposable
{
    /// <summary>
    /// Handles on the checked components, opened with FileShare.Read, so other opens for writing or
    /// deleting these files fail while the lease lives.
    /// </summary>
    private readonly List<FileStream> files = [];
    private DirectoryLease? directory;

    /// <summary>
    /// Leases the folder of executable, then opens each listed component, verifies the handle's
    /// path, requires a size from 1 byte to 200 MiB (209,715,200 bytes) and compares the uppercase
    /// hex SHA-256 with the listed digest. The soffice.com name check comes last, so a wrong
    /// executable name is reported only after every component passes.
    /// </summary>
    internal static async Task<LibreOfficeRuntimeLease> AcquireAsync(string executable, CancellationToken token)
    {
        // Created before the try so that the catch can dispose whatever was acquired before a
        // failure.
        var result = new LibreOfficeRuntimeLease();
        try
        {
            LegacyOfficeDocumentProcessor.CheckPath(executable, true);
            var program = Path.GetDirectoryName(executable)!;
            result.directory = DirectoryLease.Acquire(program);

            (string Name, string Digest)[] components =
            [
                ("soffice.com", "95016B59E08DA1E6CBB02FC8F027593C076BF47DF795092578AFDD995306AC85"),
                ("soffice.bin", "6E3E16A5C8338138EA14666F7873B8F909EEBF266FCACB4BB840906CA115C62E"),
                ("mergedlo.dll", "AB197EF23B5B6475084BA9A8845B51921DC1AC5F5785920A444AAC76AA4D5CD2")
            ];
            // Each digest is computed from the same stream whose handle was verified, and that
            // handle stays open afterwards, so the bytes that were checked are the ones the open
            // handle refers to while soffice runs.
            foreach (var item in components)
            {
                var path = LegacyOfficeDocumentProcessor.CheckPath(Path.Combine(program, item.Name), true);
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Added to the list before any check, so the catch disposes this stream even when
                // one of its own checks throws.
                result.files.Add(stream);
                LegacyOfficeDocumentProcessor.VerifyPath(stream.SafeFileHandle, path);
                if (stream.Length is <= 0 or > 209_715_200L)
                {
                    throw new UserOperationException("Érvénytelen LibreOffice-motorkomponensméret.");
                }

                // Convert.ToHexString yields uppercase hex, so this ordinal comparison matches
                // only uppercase digests, which is how they are listed.
                if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false))
                    .Equals(item.Digest, StringComparison.Ordinal))
                {
                    throw new UserOperationException("A LibreOffice motor verziója vagy ellenőrzőösszege nem egyezik a csomagolt motorral.");
                }
            }

            if (!Path.GetFileName(executable).Equals("soffice.com", StringComparison.OrdinalIgnoreCase))
            {
                throw new UserOperationException("A csomagolt soffice.com motor szükséges.");
            }
            return result;
        }
        catch
        {
            // Releases the streams and the folder lease taken so far; throw rethrows the original
            // exception with its stack trace.
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Can be called more than once, because the list is cleared and the lease reference is set to
    /// null.
    /// </summary>
    public void Dispose()
    {
        foreach (var file in files)
        {
            file.Dispose();
        }

        files.Clear();
        directory?.Dispose();
        directory = null;
    }
}

/// <summary>
/// COM declaration of the OLE structured storage IStorage interface. With InterfaceIsIUnknown, the
/// method order defines the vtable slots, so members must not be reordered, added or removed.
/// </summary>
[ComImport, Guid("0000000B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IStorage
{
    void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string name, uint mode, uint reserved1, uint reserved2, out System.Runtime.InteropServices.ComTypes.IStream stream);
    void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr reserved1, uint mode, uint reserved2, out System.Runtime.InteropServices.ComTypes.IStream stream);
    void CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string name, uint mode, uint reserved1, uint reserved2, out IStorage storage);
    void OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string name, IStorage? priority, uint mode, IntPtr exclude, uint reserved, out IStorage storage);
    void CopyTo(uint count, IntPtr interfaces, IntPtr exclude, IStorage target);
    void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string name, IStorage target, [MarshalAs(UnmanagedType.LPWStr)] string newName, uint flags);
    void Commit(uint flags);
    void Revert();
    void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out IEnumStatStg enumerator);
    void DestroyElement([MarshalAs(UnmanagedType.LPWStr)] string name);
    void RenameElement([MarshalAs(UnmanagedType.LPWStr)] string oldName, [MarshalAs(UnmanagedType.LPWStr)] string newName);
    void SetElementTimes([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr creation, IntPtr access, IntPtr modification);
    void SetClass(ref Guid clsid);
    void SetStateBits(uint state, uint mask);
    void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, uint flags);
}

/// <summary>
/// COM enumerator over the STATSTG entries that IStorage.EnumElements returns; the same
/// vtable-order rule applies.
/// </summary>
[ComImport, Guid("0000000D-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IEnumStatStg
{
    /// <summary>
    /// PreserveSig returns the raw HRESULT instead of throwing, so a caller can tell S_OK from
    /// S_FALSE, which Next returns when fewer than count items were fetched.
    /// </summary>
    [PreserveSig]
    int Next(uint count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] System.Runtime.InteropServices.ComTypes.STATSTG[] items, out uint fetched);
    void Skip(uint count);
    void Reset();
    void Clone(out IEnumStatStg clone);
}

/// <summary>
/// runner replaces the process launcher used by both passes; modernProcessor receives the tool ids
/// and extensions this class does not handle itself.
/// </summary>
public sealed class LegacyOfficePdfProcessor(
    string executablePath,
    IDocumentProcessor? modernProcessor = null,
    Func<ProcessRequest, CancellationToken, Task<ProcessResult>>? runner = null) : IDocumentProcessor
{
    /// <summary>
    /// Checked at construction, so a relative path fails at once with ArgumentException instead of
    /// on the first conversion.
    /// </summary>
    private readonly string executable = Path.IsPathFullyQualified(executablePath)
        ? executablePath
        : throw new ArgumentException("A LibreOffice teljes elérési útja szükséges.");
    private readonly IDocumentProcessor? fallback = modernProcessor;
    /// <summary>
    /// The same delegate is given to LegacyOfficeDocumentProcessor, so the first pass and the PDF
    /// export share one launcher.
    /// </summary>
    private readonly Func<ProcessRequest, CancellationToken, Task<ProcessResult>> run = runner ?? new ProcessRunner().RunAsync;
    /// <summary>
    /// JSON filter options appended to the PDF export filter on the command line. They switch off
    /// bookmarks, notes, notes pages, form fields, tagged PDF, PDF/UA compliance, IsAddStream and
    /// transition effects, and they set PDFViewSelection.
    /// </summary>
    private const string PdfExportOptions = "{\"ExportBookmarks\":{\"type\":\"boolean\",\"value\":\"false\"},\"ExportBookmarksToPDFDestination\":{\"type\":\"boolean\",\"value\":\"false\"},\"ExportNotes\":{\"type\":\"boolean\",\"value\":\"false\"},\"ExportNotesPages\":{\"type\":\"boolean\",\"value\":\"false\"},\"ExportFormFields\":{\"type\":\"boolean\",\"value\":\"false\"},\"UseTaggedPDF\":{\"type\":\"boolean\",\"value\":\"false\"},\"PDFUACompliance\":{\"type\":\"boolean\",\"value\":\"false\"},\"IsAddStream\":{\"type\":\"boolean\",\"value\":\"false\"},\"UseTransitionEffects\":{\"type\":\"boolean\",\"value\":\"false\"},\"PDFViewSelection\":{\"type\":\"long\",\"value\":\"3\"}}";

    /// <summary>
    /// Accepts the three Office-to-PDF tool ids itself, plus any other id the fallback accepts.
    /// </summary>
    public bool CanProcess(string toolId) => toolId is "office.word_pdf" or "office.excel_pdf" or "office.powerpoint_pdf" || fallback?.CanProcess(toolId) == true;
    public bool ProducesDirectory(string toolId) => false;
    public string GetOutputSuffix(string toolId, PdfOptions options) => ".pdf";

    public Task<DocumentResult> ProcessAsync(
        string toolId,
        IReadOnlyList<string> sourcePaths,
        string temporaryOutput,
        PdfOptions options,
        Action<double> progress,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Tool ids accepted only by the fallback also pass here. With a non-legacy extension they
        // are forwarded below; with .doc, .xls or .ppt they reach the switch and throw.
        if (!CanProcess(toolId) || sourcePaths.Count != 1)
        {
            throw new UserOperationException("Egy támogatott Office-dokumentum szükséges.");
        }

        // Lowercased so that ".DOC" is handled like ".doc".
        var extension = Path.GetExtension(sourcePaths[0]).ToLowerInvariant();
        if (extension is not (".doc" or ".xls" or ".ppt"))
        {
            // Non-legacy inputs, such as a .docx for office.word_pdf, go to the fallback
            // unchanged; without a fallback the call throws.
            return fallback?.ProcessAsync(toolId, sourcePaths, temporaryOutput, options, progress, token)
                ?? throw new UserOperationException("Ehhez a konverzióhoz DOC, XLS vagy PPT forrás szükséges.");
        }

        // Maps the tool and extension to the first-pass tool id, the intermediate extension, the
        // LibreOffice import filter for that intermediate, and the PDF export filter. For example,
        // office.excel_pdf with .xls yields office.xls_xlsx, .xlsx, the Calc 2007 XML filter and
        // calc_pdf_Export. A legacy extension paired with another tool throws.
        var pair = toolId switch
        {
            "office.word_pdf" when extension == ".doc" => ("office.doc_docx", ".docx", "Office Open XML Text", "writer_pdf_Export"),
            "office.excel_pdf" when extension == ".xls" => ("office.xls_xlsx", ".xlsx", "Calc MS Excel 2007 XML", "calc_pdf_Export"),
            "office.powerpoint_pdf" when extension == ".ppt" => ("office.ppt_pptx", ".pptx", "Impress MS PowerPoint 2007 XML", "impress_pdf_Export"),
            _ => throw new UserOperationException("A kiválasztott Office-eszköz nem ehhez a fájltípushoz tartozik.")
        };
        // The whole pipeline, including hashing and both process runs, runs on the thread pool; a
        // token already cancelled keeps the task from starting.
        return Task.Run(() => ConvertAsync(pair, sourcePaths[0], temporaryOutput, options, progress, token), token);
    }

    private async Task<DocumentResult> ConvertAsync(
        (string ToolId, string Extension, string Filter, string Export) pair,
        string sourcePath,
        string outputPath,
        PdfOptions options,
        Action<double> progress,
        CancellationToken token)
    {
        // Leases and handles are taken in the order source, output, engine runtime, temporary
        // root, and are disposed in reverse when the method leaves.
        var source = LegacyOfficeDocumentProcessor.CheckPath(sourcePath, true);
        var output = LegacyOfficeDocumentProcessor.CheckPath(outputPath, false);
        using var _ = DirectoryLease.Acquire(Path.GetDirectoryName(source));
        using var _output = DirectoryLease.Acquire(Path.GetDirectoryName(output));
        // Refuses to overwrite; File.Move below also passes overwrite false, so a target created
        // later still makes the move fail.
        if (File.Exists(output) || Directory.Exists(output))
        {
            throw new UserOperationException("A cél már létezik; nem írjuk felül.");
        }
        // Held open read-shared for the whole conversion, so the source cannot be opened for
        // writing between these checks and the first pass reading it.
        using var _sourceGuard = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        LegacyOfficeDocumentProcessor.VerifyPath(_sourceGuard.SafeFileHandle, source);
        {
            var size = _sourceGuard.Length;
            // Accepts sizes from 512 bytes to 209,715,200 bytes (200 MiB) inclusive.
            if (size < 512 || size > 209_715_200)
            {
                throw new UserOperationException("A régi Office-forrás legfeljebb 200 MiB lehet.");
            }
        }
        // The engine checks run after the cheaper source checks, so a bad source fails without
        // hashing the engine files.
        using var _runtime = await LibreOfficeRuntimeLease.AcquireAsync(executable, token).ConfigureAwait(false);

        var temporaryRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
        // Random names keep concurrent conversions apart; each prefix is the one later passed to
        // the cleanup for that folder.
        var work = Path.Combine(temporaryRoot, $"belsarel-lopdf-work-{Guid.NewGuid():N}");
        var profiles = Path.Combine(temporaryRoot, $"belsarel-lopdf-{Guid.NewGuid():N}");
        // A child path under the temp root is checked only to vet the root; no placeholder file is
        // created.
        LegacyOfficeDocumentProcessor.CheckPath(Path.Combine(temporaryRoot, "placeholder"), false);
        using var _temporaryGuard = DirectoryLease.Acquire(temporaryRoot);
        // Created before the try, while profiles is created inside it, so a failure while creating
        // profiles still lets the finally delete work.
        Directory.CreateDirectory(work);
        try
        {
            using var _workGuard = DirectoryLease.Acquire(work);
            Directory.CreateDirectory(profiles);
            using var _profilesGuard = DirectoryLease.Acquire(profiles);
            var modern = Path.Combine(work, "document" + pair.Extension);
            var legacyProcessor = new LegacyOfficeDocumentProcessor(executable, run);
            // The first pass writes document plus the intermediate extension into work, using its
            // own profile under profiles/import. Its progress is halved, so 80 becomes 40, which
            // leaves the upper half of the range for the PDF step.
            await legacyProcessor.ConvertAsync(
                pair.ToolId,
                source,
                modern,
                value => progress(value * .5),
                token,
                work,
                Path.Combine(profiles, "import")).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            {
                // This handle keeps the intermediate read-shared while soffice reads it. Because
                // these usings sit inside the try, they are disposed before the finally deletes
                // work and profiles.
                using var modernHandle = new FileStream(modern, FileMode.Open, FileAccess.Read, FileShare.Read);
                LegacyOfficeDocumentProcessor.VerifyPath(modernHandle.SafeFileHandle, modern);
                LegacyOfficeDocumentProcessor.ValidateOutput(modern, pair.Extension, token);
                // A profile separate from the import one, so the settings written below start from
                // an empty user folder.
                var profile = Path.Combine(profiles, "pdf");
                var user = Path.Combine(profile, "user");
                Directory.CreateDirectory(user);
                using var _userGuard = DirectoryLease.Acquire(user);
                // Seeds the profile registry before launch. It sets the macro security level and
                // disables macro execution, turns off link, field and chart updates in Writer and
                // link updates in Calc, and sets the OOXML and ODF recalculation modes used on
                // load. The file is written as UTF-8 without a byte order mark.
                await File.WriteAllTextAsync(
                    Path.Combine(user, "registrymodifications.xcu"),
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<oor:items xmlns:oor=\"http://openoffice.org/2001/registry\">\n" +
                    "<item oor:path=\"/org.openoffice.Office.Common/Security/Scripting\"><prop oor:name=\"MacroSecurityLevel\" oor:op=\"fuse\"><value>3</value></prop><prop oor:name=\"DisableMacrosExecution\" oor:op=\"fuse\"><value>true</value></prop></item>\n" +
                    "<item oor:path=\"/org.openoffice.Office.Writer/Content/Update\"><prop oor:name=\"Link\" oor:op=\"fuse\"><value>0</value></prop><prop oor:name=\"Field\" oor:op=\"fuse\"><value>false</value></prop><prop oor:name=\"Chart\" oor:op=\"fuse\"><value>false</value></prop></item>\n" +
                    "<item oor:path=\"/org.openoffice.Office.Calc/Content/Update\"><prop oor:name=\"Link\" oor:op=\"fuse\"><value>0</value></prop></item>\n" +
                    "<item oor:path=\"/org.openoffice.Office.Calc/Formula/Load\"><prop oor:name=\"OOXMLRecalcMode\" oor:op=\"fuse\"><value>1</value></prop><prop oor:name=\"ODFRecalcMode\" oor:op=\"fuse\"><value>1</value></prop></item>\n</oor:items>",
                    new UTF8Encoding(false), token).ConfigureAwait(false);
                // Fixed checkpoint after the first pass's 0 to 50 range.
                progress(55);
                token.ThrowIfCancellationRequested();
                // UserInstallation expects a file URI, which is built here from the profile path
                // with a trailing separator. LibreOffice names the result after the input, so it
                // appears as document.pdf in work. PYTHONDONTWRITEBYTECODE stops Python from
                // writing .pyc files, and the run is limited to two minutes with work as its
                // working directory.
                var result = await run(new ProcessRequest(
                    executable,
                    ["-env:UserInstallation=" + new Uri(profile + Path.DirectorySeparatorChar).AbsoluteUri, "--headless", "--norestore", "--nodefault", "--nofirststartwizard", "--infilter=" + pair.Filter, "--convert-to", "pdf:" + pair.Export + ":" + PdfExportOptions, "--outdir", work,
                        modern],
                    TimeSpan.FromMinutes(2), work,
                    Environment: new Dictionary<string, string>
                    {
                        ["PYTHONDONTWRITEBYTECODE"] = "1"
                    }), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                var legacyOutput = Path.Combine(work, "document.pdf");
                // A nonzero exit, a missing file, or a size outside 1 byte to 200 MiB all produce
                // the same message.
                if (result.ExitCode != 0 || !File.Exists(legacyOutput) ||
                    new FileInfo(legacyOutput).Length is <= 0 or > 209_715_200)
                {
                    throw new UserOperationException("A LibreOffice nem készített használható PDF-et a régi dokumentumból.");
                }
                LegacyOfficeDocumentProcessor.CheckPath(legacyOutput, true);
                // Import mode only reads the file. The PDF must have 1 to 2000 pages, and each
                // page must have a finite, positive width and height in points.
                using (var document = PdfReader.Open(legacyOutput, PdfDocumentOpenMode.Import))
                {
                    if (document.PageCount is < 1 or > 2000)
                    {
                        throw new UserOperationException("A PDF legfeljebb 2000 oldalas lehet.");
                    }
                    PdfSharpProcessor.ValidateSource(document, false);
                    foreach (var page in document.Pages)
                    {
                        if (!double.IsFinite(page.Width.Point) || !double.IsFinite(page.Height.Point) ||
                            page.Width.Point <= 0 || page.Height.Point <= 0)
                        {
                            throw new UserOperationException("Érvénytelen PDF-oldalméret.");
                        }
                    }
                }
                // The output path is checked again just before the move, since the checks made at
                // the start may be stale after two external runs.
                LegacyOfficeDocumentProcessor.CheckPath(output, false);
                progress(99);
                token.ThrowIfCancellationRequested();
                // With overwrite false, the move fails if anything created the target during the
                // conversion.
                File.Move(legacyOutput, output, false);
                return new DocumentResult(1);
            }
        }
        finally
        {
            // Both folders are deleted even after a failure or cancellation, each with the prefix
            // it was created with.
            await TemporaryDirectoryCleanup.TryDeleteAsync(work, temporaryRoot, "belsarel-lopdf-work-").ConfigureAwait(false);
            await TemporaryDirectoryCleanup.TryDeleteAsync(profiles, temporaryRoot, "belsarel-lopdf-").ConfigureAwait(false);
        }
    }
}
