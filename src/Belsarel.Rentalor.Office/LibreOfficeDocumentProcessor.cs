/*
 * Converts a single Office, OpenDocument, RTF, text or HTML file to PDF by running a LibreOffice
 * executable headless with a throwaway user profile, after checking the input's size and content.
 * ProcessAsync picks an import filter from the tool id and extension, reads the whole file into
 * memory, and screens it: HTML goes through OfflineHtmlGuard, everything else through Validate.
 * For XLSX with an Excel studio plan it rewrites the workbook and may instead publish a
 * hash-matched preview PDF. Otherwise it writes the bytes and a profile registry file into
 * GUID-named temp folders, runs either a direct --convert-to or a generated Python UNO script,
 * checks the PDF, moves it to the output path, and deletes both folders in a finally block.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Office;

public sealed class LibreOfficeDocumentProcessor : IDocumentProcessor, IOfficeEngine
{
    private readonly string executable;
    /// <summary>
    /// Every process launch in this class goes through this delegate, both the version probe and
    /// the conversions. When no runner is passed it defaults to ProcessRunner.RunAsync.
    /// </summary>
    private readonly Func<ProcessRequest, CancellationToken, Task<ProcessResult>> run;
    public LibreOfficeDocumentProcessor(string executablePath, Func<ProcessRequest, CancellationToken, Task<ProcessResult>>? runner = null)
    {
        Capability = new EngineCapability("libreoffice", "LibreOffice", ["office.word_pdf", "office.excel_pdf", "office.powerpoint_pdf", "office.opendocument_pdf", "office.rtf_pdf", "office.text_pdf", "office.html_pdf"]);
        // Only fully qualified paths are accepted. ProcessAsync also derives python.exe and
        // soffice.exe from this path's folder.
        if (!Path.IsPathFullyQualified(executablePath)) { throw new ArgumentException("A LibreOffice abszolút elérési útja szükséges."); }
        executable = executablePath;
        run = runner ?? new ProcessRunner().RunAsync;
    }
    public EngineCapability Capability { get; }
    /// <summary>
    /// Accepts exactly the seven operation ids listed in Capability.
    /// </summary>
    public bool CanProcess(string toolId) => Capability.Operations.Contains(toolId);
    /// <summary>
    /// Always false, because every supported tool writes one PDF file.
    /// </summary>
    public bool ProducesDirectory(string toolId) => false;
    public async Task<EngineAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        // A missing executable short-circuits here without launching any process.
        if (!File.Exists(executable)) { return new(false, null, "A LibreOffice nincs telepítve a beállított helyen."); }
        var result = await run(new(executable, ["--headless", "--version"], TimeSpan.FromSeconds(15), null, 4096), cancellationToken).ConfigureAwait(false);
        // Reports available only on exit code 0, with the trimmed standard output as the version
        // text.
        return new(result.ExitCode == 0, result.StandardOutput.Trim(), result.ExitCode == 0 ? null : "A LibreOffice nem indítható.");
    }
    public async Task<DocumentResult> ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutput, PdfOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Rejects unknown tool ids and any call with zero or several source paths.
        if (!CanProcess(toolId) || sourcePaths.Count != 1) { throw new UserOperationException("Egy Office-dokumentum szükséges."); }

        string extension = Path.GetExtension(sourcePaths[0]).ToLowerInvariant();
        // The filter depends on both the tool id and the lowercased extension. For example,
        // office.word_pdf with ".doc", or office.excel_pdf with ".ods", yields null and is
        // rejected below.
        string? importFilter = toolId switch
        {
            "office.word_pdf" when extension == ".docx" => "Office Open XML Text",
            "office.excel_pdf" when extension == ".xlsx" => "Calc MS Excel 2007 XML",
            "office.powerpoint_pdf" when extension == ".pptx" => "Impress MS PowerPoint 2007 XML",
            "office.opendocument_pdf" when extension == ".odt" => "writer8",
            "office.opendocument_pdf" when extension == ".ods" => "calc8",
            "office.opendocument_pdf" when extension == ".odp" => "impress8",
            "office.rtf_pdf" when extension == ".rtf" => "Rich Text Format",
            "office.text_pdf" when extension == ".txt" => "Text (encoded):UTF8,LF",
            "office.html_pdf" when extension is ".html" or ".htm" => "HTML (StarWriter)",
            _ => null
        };
        if (importFilter is null) { throw new UserOperationException("Ez a dokumentumformátum nem támogatott. Régi bináris és makrós Office-fájlok nem használhatók."); }

        using var source = new FileStream(sourcePaths[0], FileMode.Open, FileAccess.Read, FileShare.Read);
        // 209_715_200 bytes is 200 MiB. Empty files are rejected too, and the upper bound keeps
        // the int cast below in range.
        if (source.Length is <= 0 or > 209_715_200) { throw new UserOperationException("Az Office-fájl legfeljebb 200 MiB lehet és nem lehet üres."); }
        // The HTML limit is checked before the file is read into memory.
        if (toolId == "office.html_pdf" && source.Length > OfflineHtmlGuard.MaximumBytes) { throw new UserOperationException("A HTML-fájl legfeljebb 2 MiB lehet."); }
        var bytes = new byte[(int)source.Length];
        await source.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        // Formula elements in worksheets are tolerated only when the Excel tool runs with a studio
        // plan.
        if (toolId == "office.html_pdf") { bytes = await OfflineHtmlGuard.NormalizeAsync(bytes, token).ConfigureAwait(false); }
        else { Validate(bytes, extension, allowInternalExcelFormulas: toolId == "office.excel_pdf" && options.ExcelStudioPlan is not null); }
        var plan = options.ExcelStudioPlan;
        if (plan is not null)
        {
            // The plan is checked against the tool and extension only after content validation has
            // passed.
            if (toolId != "office.excel_pdf" || extension != ".xlsx") { throw new UserOperationException("Az Excel-stúdió terve csak XLSX → PDF művelethez használható."); }
            bytes = ExcelWorkbookPlanService.Apply(bytes, plan, token);
            // When a verified preview is published, the method returns here, so LibreOffice need
            // not be installed for this path.
            if (await TryPublishPreviewArtifactAsync(plan, temporaryOutput, progress, token).ConfigureAwait(false)) { return new DocumentResult(1); }
        }
        if (!File.Exists(executable)) { throw new UserOperationException("A LibreOffice motor nincs telepítve. Állítsa be a telepített soffice elérési útját."); }
        // The two folder prefixes must match the ones passed to the cleanup calls in the finally
        // block.
        string root = Path.GetTempPath(), work = Path.Combine(root, "belsarel-office-work-" + Guid.NewGuid().ToString("N")), profile = Path.Combine(root, "belsarel-office-" + Guid.NewGuid().ToString("N"));
        // Only the work folder is created before the try. The profile folder is created inside it,
        // so cleanup covers both even when profile setup fails.
        Directory.CreateDirectory(work);
        try
        {
            string user = Path.Combine(profile, "user"); Directory.CreateDirectory(user);
            // Seeds the fresh profile's registry before the first launch: macro execution is
            // disabled, and link, field and chart updating in Writer and Calc is turned off. The
            // file is written as UTF-8 without a BOM.
            await File.WriteAllTextAsync(Path.Combine(user, "registrymodifications.xcu"), """
<?xml version="1.0" encoding="UTF-8"?>
<oor:items xmlns:oor="http://openoffice.org/2001/registry">
<item oor:path="/org.openoffice.Office.Common/Security/Scripting"><prop oor:name="MacroSecurityLevel" oor:op="fuse"><value>3</value></prop><prop oor:name="DisableMacrosExecution" oor:op="fuse"><value>true</value></prop></item>
<item oor:path="/org.openoffice.Office.Writer/Content/Update"><prop oor:name="Link" oor:op="fuse"><value>0</value></prop><prop oor:name="Field" oor:op="fuse"><value>false</value></prop><prop oor:name="Chart" oor:op="fuse"><value>false</value></prop></item>
<item oor:path="/org.openoffice.Office.Calc/Content/Update"><prop oor:name="Link" oor:op="fuse"><value>0</value></prop></item>
</oor:items>
""", new UTF8Encoding(false), token).ConfigureAwait(false);
            // Naming the copy "input" makes LibreOffice write "input.pdf", which is the name the
            // checks below expect.
            string input = Path.Combine(work, "input" + extension);
            await File.WriteAllBytesAsync(input, bytes, token).ConfigureAwait(false);
            // Spreadsheets and presentations get their own export filters. DOCX, ODT, RTF, TXT and
            // HTML all use the Writer filter.
            string filter = extension is ".xlsx" or ".ods" ? "calc_pdf_Export" : extension is ".pptx" or ".odp" ? "impress_pdf_Export" : "writer_pdf_Export";
            progress(10);
            ProcessResult result;
            string? planFile = null;
            if (plan is null)
            {
                // The profile is passed as a file URI with a trailing separator. --infilter forces
                // the chosen import filter instead of format detection. The timeout is two
                // minutes, with the work folder as the working directory.
                result = await run(new ProcessRequest(executable, ["-env:UserInstallation=" + new Uri(profile + Path.DirectorySeparatorChar).AbsoluteUri, "--headless", "--norestore", "--nodefault", "--nofirststartwizard", "--infilter=" + importFilter, "--convert-to", "pdf:" + filter, "--outdir", work, input], TimeSpan.FromMinutes(2), work, 8192, Environment: new Dictionary<string, string> { ["PYTHONDONTWRITEBYTECODE"] = "1" }), token).ConfigureAwait(false);
            }
            else
            {
                planFile = Path.Combine(work, "excel-export.py");
                // The script's positional arguments (sys.argv[1:9]) must match the order built
                // below. It starts soffice listening on a random named pipe and retries connecting
                // for up to 90 seconds. It then loads the file hidden and fails unless it is a
                // spreadsheet with a non-empty, in-range sheet selection. Each selected sheet's
                // page style is set to A4 (21000×29700 hundredths of a millimetre, swapped for
                // landscape) with the margin and fit-to-width settings, and the PDF is stored. In
                // its finally block it closes the document, waits ten seconds for soffice, then
                // kills it.
                await File.WriteAllTextAsync(planFile, """
import random, subprocess, sys, time
import uno
from com.sun.star.beans import PropertyValue
from com.sun.star.connection import NoConnectException

def prop(name, value):
    item = PropertyValue(); item.Name = name; item.Value = value; return item

soffice, profile, source, output, selected_text, landscape_text, margin_text, fit_text = sys.argv[1:9]
selected = {int(value) for value in selected_text.split(',') if value}
pipe = 'belsarel' + str(random.randrange(10**15))
process = subprocess.Popen([soffice, '-env:UserInstallation=' + uno.systemPathToFileUrl(profile), '--headless', '--norestore', '--nodefault', '--nofirststartwizard', '--accept=pipe,name=' + pipe + ';urp;'], creationflags=0x08000000)
document = None
desktop = None
try:
    local = uno.getComponentContext()
    resolver = local.ServiceManager.createInstanceWithContext('com.sun.star.bridge.UnoUrlResolver', local)
    remote = None
    connection_deadline = time.monotonic() + 90
    while time.monotonic() < connection_deadline:
        try:
            remote = resolver.resolve('uno:pipe,name=' + pipe + ';urp;StarOffice.ComponentContext'); break
        except NoConnectException:
            time.sleep(min(1, max(0, connection_deadline - time.monotonic())))
    if remote is None:
        raise RuntimeError('LibreOffice connection failed')
    desktop = remote.ServiceManager.createInstanceWithContext('com.sun.star.frame.Desktop', remote)
    document = desktop.loadComponentFromURL(uno.systemPathToFileUrl(source), '_blank', 0, (prop('Hidden', True), prop('ReadOnly', False), prop('MacroExecutionMode', 0), prop('UpdateDocMode', 0)))
    if document is None or not document.supportsService('com.sun.star.sheet.SpreadsheetDocument'):
        raise RuntimeError('Spreadsheet load failed')
    names = document.Sheets.ElementNames
    if not selected or max(selected) >= len(names):
        raise RuntimeError('Invalid sheet selection')
    landscape = landscape_text == '1'
    margin = int(margin_text)
    fit = fit_text == '1'
    page_styles = document.StyleFamilies.getByName('PageStyles')
    # Calc keeps its last visible sheet shown, so the selected sheets are shown before the others are hidden.
    for index in selected: document.Sheets.getByName(names[index]).IsVisible = True
    for index, name in enumerate(names):
        sheet = document.Sheets.getByName(name)
        sheet.IsVisible = index in selected
        if index not in selected:
            continue
        style = page_styles.getByName(sheet.PageStyle)
        style.IsLandscape = landscape
        style.Width = 29700 if landscape else 21000
        style.Height = 21000 if landscape else 29700
        style.LeftMargin = margin; style.RightMargin = margin; style.TopMargin = margin; style.BottomMargin = margin
        style.ScaleToPagesX = 1 if fit else 0
        style.ScaleToPagesY = 0
        if not fit:
            style.PageScale = 100
    document.storeToURL(uno.systemPathToFileUrl(output), (prop('FilterName', 'calc_pdf_Export'), prop('Overwrite', True)))
    document.close(True); document = None
    desktop.terminate(); desktop = None
finally:
    if document is not None:
        try: document.close(True)
        except: pass
    if desktop is not None:
        try: desktop.terminate()
        except: pass
    try: process.wait(timeout=10)
    except: process.kill()
""", new UTF8Encoding(false), token).ConfigureAwait(false);
                // Both interpreters are expected next to the configured executable.
                string pythonExecutable = Path.Combine(Path.GetDirectoryName(executable)!, "python.exe");
                string officeCommand = Path.Combine(Path.GetDirectoryName(executable)!, "soffice.exe");
                // Worked values: indexes [0, 2] become "0,2", and a 12.5 mm margin becomes "1250"
                // (hundredths of a millimetre, invariant culture). The output path is
                // work/input.pdf, the same file the direct conversion produces. The timeout is
                // three minutes.
                result = await run(new ProcessRequest(pythonExecutable, ["-B", planFile, officeCommand, profile, input, Path.Combine(work, "input.pdf"), string.Join(',', plan.SelectedWorksheetIndexes), plan.Orientation == ExcelPageOrientation.Landscape ? "1" : "0", ((int)Math.Round(plan.MarginMillimeters * 100)).ToString(CultureInfo.InvariantCulture), plan.FitAllColumns ? "1" : "0"], TimeSpan.FromMinutes(3), work, 8192, Environment: new Dictionary<string, string> { ["PYTHONDONTWRITEBYTECODE"] = "1" }), token).ConfigureAwait(false);
            }
            // Cancellation is rechecked after the process returns and before the output is
            // inspected.
            token.ThrowIfCancellationRequested();
            string output = Path.Combine(work, "input.pdf");
            // Both conversion paths must leave a non-empty PDF of at most 200 MiB and exit with
            // code 0.
            if (result.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length is <= 0 or > 209_715_200)
            { throw new UserOperationException("A LibreOffice nem készített érvényes PDF-et. A dokumentum sérült, védett vagy nem támogatott lehet."); }
            // The reader is disposed before the move, so the file is not held open. Accepted
            // output has 1 to 2000 pages and is not encrypted.
            using (var openedPdf = PdfSharp.Pdf.IO.PdfReader.Open(output, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                if (openedPdf.PageCount is < 1 or > 2000 || openedPdf.SecuritySettings.IsEncrypted)
                { throw new UserOperationException("A kimeneti PDF üres, túl hosszú vagy védett."); }
            }
            token.ThrowIfCancellationRequested();
            progress(99);
            // overwrite is false, so the move throws if temporaryOutput already exists.
            File.Move(output, temporaryOutput, false);
            return new DocumentResult(1);
        }
        finally
        {
            // Runs after success, failure and cancellation alike. Each folder is deleted only
            // through the prefix check passed here.
            await TemporaryDirectoryCleanup.TryDeleteAsync(work, root, "belsarel-office-work-");
            await TemporaryDirectoryCleanup.TryDeleteAsync(profile, root, "belsarel-office-");
        }
    }
    /// <summary>
    /// .txt and .rtf are checked as text. Every other extension is treated as a ZIP package whose
    /// XML parts are scanned element by element.
    /// </summary>
    internal static void Validate(byte[] bytes, string extension, bool allowInternalExcelFormulas = false)
    {
        if (extension is ".txt" or ".rtf")
        {
            // Strict decoding throws on invalid UTF-8, so non-UTF-8 text files fail here rather
            // than with a UserOperationException.
            string text = new UTF8Encoding(false, true).GetString(bytes);
            if (text.Contains('\0')) { throw new UserOperationException("Bináris tartalom nem használható szövegként."); }
            // RTF must begin with {\rtf. The listed control words are matched as substrings
            // anywhere, ignoring case.
            if (extension == ".rtf" && (!text.StartsWith("{\\rtf", StringComparison.Ordinal)
                || new[] { "\\object", "\\field", "\\filetbl", "\\datastore" }.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase))))
            { throw new UserOperationException("Az RTF beágyazott objektumot vagy mezőt tartalmaz; biztonságos importja nem támogatott."); }
            return;
        }
        using var stream = new MemoryStream(bytes, false);
        ZipContainerGuard.Validate(stream);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // Caps the entry count at 10,000 and the summed uncompressed entry lengths at 200 MiB
        // before any entry is opened.
        if (archive.Entries.Count > 10_000 || archive.Entries.Sum(entry => entry.Length) > 200L * 1024 * 1024)
        { throw new UserOperationException("A kibontott dokumentum túl nagy."); }
        foreach (var entry in archive.Entries)
        {
            // The name is lowercased, so these substring tests ignore case. Any path containing,
            // for example, "vba" or "scripts/" is rejected.
            string name = entry.FullName.ToLowerInvariant();
            if (name.Contains("vba") || name.Contains("embeddings/") || name.Contains("externallinks/") || name.Contains("basic/") || name.Contains("scripts/"))
            {
                throw new UserOperationException("Makrót, beágyazott objektumot vagy külső adatkapcsolatot tartalmazó dokumentum nem támogatott.");
            }
            // Only .xml and .rels parts are parsed. DTDs are prohibited, no resolver is used, and
            // the document size is capped at 200 MiB of characters.
            if (name.EndsWith(".xml", StringComparison.Ordinal) || name.EndsWith(".rels", StringComparison.Ordinal)) { using var content = entry.Open(); using var reader = XmlReader.Create(content, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 200L * 1024 * 1024 });
                    foreach (var element in System.Xml.Linq.XDocument.Load(reader).Descendants())
                    {
                        // A formula is allowed only as an "f" element in the SpreadsheetML main
                        // namespace inside xl/worksheets/, and only when the caller enabled it.
                        bool allowedExcelFormula = allowInternalExcelFormulas && name.StartsWith("xl/worksheets/", StringComparison.Ordinal)
                            && element.Name.NamespaceName == "http://schemas.openxmlformats.org/spreadsheetml/2006/main" && element.Name.LocalName == "f";
                        // These checks use local names only, so the namespace does not matter.
                        if (element.Name.LocalName == "encryption-data" || element.Name.LocalName is "dde-link" or "dde-connection" or "script"
                            || element.Attributes().Any(a => a.Name.LocalName == "TargetMode" && a.Value.Equals("External", StringComparison.OrdinalIgnoreCase)))
                        { throw new UserOperationException("Védett dokumentum vagy külső hivatkozás nem támogatott."); }
                        // Any local name ending in "Formula", in any case, is rejected. A bare "f"
                        // passes only when allowedExcelFormula is true.
                        if (element.Name.LocalName is "instrText" or "fldSimple" or "fldChar" or "formula" or "database-range" or "table-source" or "dde-source"
                            || element.Name.LocalName.EndsWith("Formula", StringComparison.OrdinalIgnoreCase) || (element.Name.LocalName == "f" && !allowedExcelFormula)
                            || element.Attributes().Any(a => a.Name.LocalName is "formula" or "connection" or "connection-string" or "source-url"))
                        { throw new UserOperationException("Mezőt, képletet vagy adatkapcsolatot tartalmazó dokumentum ebben a kiadásban nem importálható."); }
                        foreach (var target in element.Attributes().Where(a => a.Name.LocalName == "Target"))
                        {
                            // Relationship targets must be relative package paths.
                            // "worksheets/sheet1.xml" passes, while "/xl/a.xml", "a\\b.xml" or any
                            // absolute URI fails.
                            if (Uri.TryCreate(target.Value, UriKind.Absolute, out _) || target.Value.Contains('\\') || target.Value.StartsWith('/'))
                            { throw new UserOperationException("A dokumentum külső vagy abszolút hivatkozást tartalmaz."); }
                        }
                        foreach (var href in element.Attributes().Where(a => a.Name.LocalName == "href"))
                        {
                            // An href must be a '#' fragment or name an existing entry after
                            // leading '.' and '/' characters are trimmed. For example,
                            // "./Pictures/a.png" is looked up as "Pictures/a.png".
                            if (!href.Value.StartsWith('#') && archive.GetEntry(href.Value.TrimStart('.', '/')) is null)
                            { throw new UserOperationException("A dokumentum külső hivatkozást tartalmaz."); }
                        }
                    }
            }
        }
    }
    /// <summary>
    /// Returns false, so the caller falls back to LibreOffice, whenever the preview is absent or
    /// fails any check. It returns true only after the preview has been copied to outputPath.
    /// </summary>
    private static async Task<bool> TryPublishPreviewArtifactAsync(ExcelStudioPlan plan, string outputPath, Action<double> progress, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(plan.PreviewArtifactPath) || string.IsNullOrWhiteSpace(plan.PreviewArtifactSha256)) { return false; }
        string trustedPath = Path.GetFullPath(plan.PreviewArtifactPath);
        string? parent = Path.GetDirectoryName(trustedPath); string parentName = parent is null ? "" : Path.GetFileName(parent);
        // The preview must be a local, non-UNC file named preview.pdf whose parent directory is
        // "Belsarel-excel-studio-" followed by a GUID in N format.
        if (!Path.IsPathFullyQualified(trustedPath) || trustedPath.StartsWith(@"\\", StringComparison.Ordinal) || parent is null
            || !parentName.StartsWith("Belsarel-excel-studio-", StringComparison.Ordinal) || !Guid.TryParseExact(parentName["Belsarel-excel-studio-".Length..], "N", out _)
            || !Path.GetFileName(trustedPath).Equals("preview.pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(trustedPath)) { return false; }
        // Walks from the file up to just below the drive root and gives up if the file or any
        // ancestor folder is a reparse point.
        for (string? current = trustedPath; current is not null && !current.Equals(Path.GetPathRoot(current), StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
        { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) { return false; } }
        using FileStream preview = new(trustedPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Uses the same 200 MiB bound as converted output.
        if (preview.Length is <= 0 or > 209_715_200) { return false; }
        // The hex digest is uppercase, and the comparison below ignores case.
        string hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(preview, token).ConfigureAwait(false));
        // Rewinds after hashing so PdfReader reads from the start. The second rewind further down
        // does the same for the copy.
        preview.Position = 0;
        if (!hash.Equals(plan.PreviewArtifactSha256, StringComparison.OrdinalIgnoreCase)) { return false; }
        // Applies the same page-count and encryption rule as the LibreOffice output.
        using (var pdf = PdfSharp.Pdf.IO.PdfReader.Open(preview, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
        { if (pdf.PageCount is < 1 or > 2000 || pdf.SecuritySettings.IsEncrypted) { return false; } }
        preview.Position = 0;
        token.ThrowIfCancellationRequested();
        using FileStream target = new(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The target is opened with CreateNew, so an existing output file makes this throw instead
        // of being overwritten.
        progress(25);
        await preview.CopyToAsync(target, token).ConfigureAwait(false);
        // Flushes before reporting completion so the copied bytes reach the file before the caller
        // uses it.
        await target.FlushAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        progress(99);
        return true;
    }
}
