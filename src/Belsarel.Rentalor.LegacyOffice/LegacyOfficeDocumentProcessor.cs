/*
 * Converts one legacy binary Word, Excel or PowerPoint file into its Open XML counterpart by
 * running LibreOffice headless under a private profile, with checks on the input, the paths and
 * the output. ProcessAsync validates the request and hands off to ConvertAsync on the thread pool.
 * ConvertAsync resolves paths with CheckPath and holds DirectoryLease handles on every ancestor
 * folder for the whole run. It then copies the source into a private work folder, scans it, writes
 * the profile and runs the converter. ValidateOutput inspects the produced package before
 * File.Move publishes it, and temporary folders this call created are removed in a finally block.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.LegacyOffice;

/// <summary>
/// Handles the three tool ids accepted by CanProcess; every suffix, extension and filter comes from
/// Pair, so ids outside that list fail with UserOperationException.
/// </summary>
public sealed class LegacyOfficeDocumentProcessor : IDocumentProcessor
{
    private readonly string executable;
    /// <summary>
    /// Launches the converter; it is replaceable through the constructor and otherwise defaults to
    /// ProcessRunner.RunAsync.
    /// </summary>
    private readonly Func<ProcessRequest, CancellationToken, Task<ProcessResult>> run;

    /// <summary>
    /// LibreOffice user settings written as registrymodifications.xcu into the private profile
    /// before each run; going by the property names, they set macro security, disable macro
    /// execution and set how Writer and Calc update links, fields, charts and formulas on load.
    /// </summary>
    internal const string Profile =
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
        "<oor:items xmlns:oor=\"http://openoffice.org/2001/registry\">\n" +
        "<item oor:path=\"/org.openoffice.Office.Common/Security/Scripting\"><prop oor:name=\"MacroSecurityLevel\" oor:op=\"fuse\"><value>3</value></prop><prop oor:name=\"DisableMacrosExecution\" oor:op=\"fuse\"><value>true</value></prop></item>\n" +
        "<item oor:path=\"/org.openoffice.Office.Writer/Content/Update\"><prop oor:name=\"Link\" oor:op=\"fuse\"><value>0</value></prop><prop oor:name=\"Field\" oor:op=\"fuse\"><value>false</value></prop><prop oor:name=\"Chart\" oor:op=\"fuse\"><value>false</value></prop></item>\n" +
        "<item oor:path=\"/org.openoffice.Office.Calc/Content/Update\"><prop oor:name=\"Link\" oor:op=\"fuse\"><value>0</value></prop></item>\n" +
        "<item oor:path=\"/org.openoffice.Office.Calc/Formula/Load\"><prop oor:name=\"OOXMLRecalcMode\" oor:op=\"fuse\"><value>1</value></prop><prop oor:name=\"ODFRecalcMode\" oor:op=\"fuse\"><value>1</value></prop></item>\n" +
        "</oor:items>";

    public LegacyOfficeDocumentProcessor(
        string executablePath,
        Func<ProcessRequest, CancellationToken, Task<ProcessResult>>? runner = null)
    {
        // Only a fully qualified executable path is accepted, so a relative name is never resolved
        // against the working directory or search path.
        if (!Path.IsPathFullyQualified(executablePath))
        {
            throw new ArgumentException("A LibreOffice teljes elérési útja szükséges.");
        }

        executable = executablePath;
        run = runner ?? new ProcessRunner().RunAsync;
    }

    public bool CanProcess(string toolId) =>
        toolId is "office.doc_docx" or "office.xls_xlsx" or "office.ppt_pptx";

    public bool ProducesDirectory(string toolId) => false;

    /// <summary>
    /// Pair throws for an unknown id, so this throws instead of returning an empty suffix.
    /// </summary>
    public string GetOutputSuffix(string toolId, PdfOptions options) => Pair(toolId).Output;

    public Task<DocumentResult> ProcessAsync(
        string toolId,
        IReadOnlyList<string> sourcePaths,
        string temporaryOutput,
        PdfOptions options,
        Action<double> progress,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Exactly one source path is allowed; an empty list or several paths are rejected before
        // any work starts.
        if (!CanProcess(toolId) || sourcePaths.Count != 1)
        {
            throw new UserOperationException("Egy támogatott régi Office-dokumentum szükséges.");
        }

        var input = sourcePaths[0];
        // The conversion runs on the thread pool; if the token is already cancelled, Task.Run
        // returns a cancelled task and ConvertAsync never starts.
        return Task.Run(
            () => ConvertAsync(toolId, input, temporaryOutput, progress, token),
            token);
    }

    /// <summary>
    /// workspace and profileDirectory let a caller supply its own folders; when they are null,
    /// fresh GUID-named folders under the temp path are created and deleted at the end.
    /// </summary>
    internal async Task<DocumentResult> ConvertAsync(
        string toolId,
        string sourcePath,
        string outputPath,
        Action<double> progress,
        CancellationToken token,
        string? workspace = null,
        string? profileDirectory = null)
    {
        var (inputExtension, outputExtension, inputFilter, outputFilter) = Pair(toolId);
        var source = CheckPath(sourcePath, source: true);
        var output = CheckPath(outputPath, source: false);
        // The leases keep handles open on each ancestor of both directories, so these folders
        // cannot be swapped out while the file is read and the result is moved.
        using var sourceDirectory = DirectoryLease.Acquire(Path.GetDirectoryName(source)!);
        using var outputDirectory = DirectoryLease.Acquire(Path.GetDirectoryName(output)!);
        if (!Path.GetExtension(source).Equals(inputExtension, StringComparison.OrdinalIgnoreCase))
        {
            Fail("Ehhez az eszközhöz " + inputExtension.ToUpperInvariant() + " fájl szükséges.");
        }

        // The output must not exist yet; File.Move later also refuses to overwrite it.
        if (File.Exists(output) || Directory.Exists(output))
        {
            Fail("A kimeneti név már létezik; nem írjuk felül.");
        }

        // The source stays open for reading until the method ends, and VerifyPath then checks that
        // the handle resolves to the same path CheckPath returned.
        using var lease = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        VerifyPath(lease.SafeFileHandle, source);
        var inputLength = lease.Length;
        // Size must be between 512 bytes and 200 MiB inclusive, so a 511-byte file or one of 200
        // MiB plus one byte is rejected.
        if (inputLength < 512 || inputLength > 200L * 1024 * 1024)
        {
            Fail("A régi Office-fájl legfeljebb 200 MiB lehet és szabályos bináris dokumentum szükséges.");
        }

        var signature = new byte[8];
        await lease.ReadExactlyAsync(signature, token).ConfigureAwait(false);
        // Rewinding matters because CopyToAsync copies from the current position; without it the
        // copy would lack its first eight bytes.
        lease.Position = 0;
        if (!signature.AsSpan().SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }))
        {
            Fail("A fájl nem valódi bináris DOC/XLS/PPT dokumentum.");
        }

        if (!File.Exists(executable))
        {
            Fail("A LibreOffice motor nem található a beállított helyen.");
        }

        var temporaryRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
        var expectedWorkspaceParent = Path.GetDirectoryName(output)!;
        var work = workspace ?? Path.Combine(temporaryRoot, "belsarel-legacy-work-" + Guid.NewGuid().ToString("N"));
        // A supplied workspace must be the output file's own directory, compared
        // case-insensitively after full-path normalisation.
        if (workspace != null &&
            !Path.GetFullPath(workspace).Equals(expectedWorkspaceParent, StringComparison.OrdinalIgnoreCase))
        {
            Fail("Érvénytelen privát Office-munkamappa.");
        }

        var ownedProfile = profileDirectory == null
            ? Path.Combine(temporaryRoot, "belsarel-legacy-" + Guid.NewGuid().ToString("N"))
            : null;
        // CheckPath on a name inside the temp root checks the reparse attributes of the temp root
        // and every ancestor; it only runs when this call creates folders there.
        if (ownedProfile != null || workspace == null)
        {
            CheckPath(Path.Combine(temporaryRoot, "placeholder"), source: false);
        }

        using var temporaryRootLease = ownedProfile != null || workspace == null
            ? DirectoryLease.Acquire(temporaryRoot)
            : null;
        // The work folder is created before the try, so the finally block deletes it even when a
        // later step fails.
        Directory.CreateDirectory(work);
        try
        {
            using var workLease = DirectoryLease.Acquire(work);
            var input = Path.Combine(work, "input" + inputExtension);
            // CreateNew fails if input.ext already exists in the work folder, so a prepared file
            // there is never used in place of the copy.
            using (var copy = new FileStream(input, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                VerifyPath(copy.SafeFileHandle, input);
                await lease.CopyToAsync(copy, token).ConfigureAwait(false);
                // The copy is flushed to disk and closed before the compound scan reads it back by
                // path.
                copy.Flush(flushToDisk: true);
            }

            var scan = CompoundDocument.Read(input, token);
            LegacyBinaryGuard.Validate(scan, inputExtension, token);
            // The scan result is released before the long-running converter starts.
            scan.Clear();
            progress(10);
            token.ThrowIfCancellationRequested();

            var profile = profileDirectory ?? ownedProfile!;
            var profileUser = Path.Combine(profile, "user");
            Directory.CreateDirectory(profileUser);
            string expected;
            using (var profileLease = DirectoryLease.Acquire(profileUser))
            {
                await File.WriteAllTextAsync(
                    Path.Combine(profileUser, "registrymodifications.xcu"),
                    Profile,
                    new UTF8Encoding(false),
                    token)
                    .ConfigureAwait(false);
                var result = await run(new ProcessRequest(
                    executable,
                    new[]
                    {
                        "-env:UserInstallation=" + new Uri(profile + Path.DirectorySeparatorChar).AbsoluteUri,
                        "--headless",
                        "--norestore",
                        "--nodefault",
                        "--nofirststartwizard",
                        "--infilter=" + inputFilter,
                        "--convert-to",
                        outputExtension.TrimStart('.') + ":" + outputFilter,
                        "--outdir",
                        work,
                        input
                    },
                    TimeSpan.FromMinutes(2),
                    work,
                    8 * 1024,
                    Environment: new Dictionary<string, string> { ["PYTHONDONTWRITEBYTECODE"] = "1" }),
                    token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // LibreOffice names its output after the input, so input.doc becomes input.docx in
                // the same work folder.
                expected = Path.Combine(work, "input" + outputExtension);
                // Besides a non-zero exit code, a missing file or one of zero bytes or more than
                // 200 MiB is treated as a failed conversion.
                if (result.ExitCode != 0 || !File.Exists(expected) ||
                    new FileInfo(expected).Length is <= 0 or > 200L * 1024 * 1024)
                {
                    Fail("A LibreOffice nem készített használható dokumentumot. A forrás sérült vagy nem támogatott lehet.");
                }

                progress(85);
                ValidateOutput(expected, outputExtension, token);
                // The output path is checked again just before the move, after the converter has
                // run.
                CheckPath(output, source: false);
                token.ThrowIfCancellationRequested();
                progress(99);
                token.ThrowIfCancellationRequested();
                File.Move(expected, output, overwrite: false);
                return new DocumentResult(1);
            }
        }
        finally
        {
            // Only folders created by this call are deleted; TryDeleteAsync is given the temp root
            // and the name prefix that were used to create them.
            if (workspace == null)
            {
                await TemporaryDirectoryCleanup.TryDeleteAsync(work, temporaryRoot, "belsarel-legacy-work-").ConfigureAwait(false);
            }

            if (ownedProfile != null)
            {
                await TemporaryDirectoryCleanup.TryDeleteAsync(ownedProfile, temporaryRoot, "belsarel-legacy-").ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Inspects the produced package entry by entry and throws UserOperationException on the first
    /// disallowed item; the package is only read, never changed.
    /// </summary>
    internal static void ValidateOutput(string path, string extension, CancellationToken token)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ZipContainerGuard.Validate(stream);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // Entry.Length is the uncompressed size, so the 200 MiB limit applies to the expanded
        // total across at most 10,000 entries.
        if (archive.Entries.Count > 10000 || archive.Entries.Sum(e => e.Length) > 200L * 1024 * 1024)
        {
            Fail("A kibontott Office-kimenet túl nagy.");
        }

        // An unknown extension maps to an empty name, which GetEntry does not find, so it fails
        // the structure check below.
        var required = extension switch
        {
            ".docx" => "word/document.xml",
            ".xlsx" => "xl/workbook.xml",
            ".pptx" => "ppt/presentation.xml",
            _ => ""
        };
        if (archive.GetEntry(required) == null || archive.GetEntry("[Content_Types].xml") == null ||
            archive.GetEntry("_rels/.rels") == null)
        {
            Fail("Az Office-kimenetből hiányzik a dokumentum szerkezete.");
        }

        foreach (var entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            // Names are lowercased first, so every substring test is case-insensitive; for example
            // word/vbaProject.bin is rejected because it contains vba.
            var name = entry.FullName.ToLowerInvariant();
            if (name.Contains("vba") || name.Contains("embeddings/") || name.Contains("activex/") ||
                name.Contains("externallinks/") || name.EndsWith("connections.xml"))
            {
                Fail("A konvertált fájl aktív vagy külső tartalmat tartalmaz; nem tesszük közzé.");
            }

            // Only .xml and .rels entries are parsed; other entries have passed the name checks
            // only.
            if (!name.EndsWith(".xml") && !name.EndsWith(".rels"))
            {
                continue;
            }
            using var input = entry.Open();
            // DTDs are prohibited and no resolver is set, so no external entity or DTD is fetched,
            // and each part is limited to 32 million characters.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 32L * 1024 * 1024
            };
            using var reader = System.Xml.XmlReader.Create(input, settings);
            int nodes = 0;
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                // The node count is per part: a part with more than 2,000,000 nodes, or any node
                // deeper than 128, stops the validation.
                if (++nodes > 2_000_000 || reader.Depth > 128)
                {
                    Fail("Túl összetett Office-kimenet.");
                }

                if (reader.NodeType != System.Xml.XmlNodeType.Element)
                {
                    continue;
                }

                if (reader.LocalName is "oleObject" or "control" or "ddeLink" or "oleLink" or
                    "externalReference" or "attachedTemplate" or "dataSource" or "connectString")
                {
                    Fail("A konvertált dokumentum külső vagy aktív objektumot tartalmaz.");
                }

                // A simple field keeps its field code in the instr attribute in the
                // WordprocessingML namespace; it is tested with the same pattern as formulas and
                // field text.
                var directExpression = reader.LocalName == "fldSimple"
                    ? reader.GetAttribute(
                        "instr",
                        "http://schemas.openxmlformats.org/wordprocessingml/2006/main")
                    : null;
                if (directExpression != null)
                {
                    ValidateExpression(directExpression);
                }

                if (reader.HasAttributes)
                {
                    // Attributes are checked on every element, whatever its name, so a
                    // relationship with TargetMode External is caught in any .rels part.
                    while (reader.MoveToNextAttribute())
                    {
                        if ((reader.LocalName == "TargetMode" &&
                                reader.Value.Equals("External", StringComparison.OrdinalIgnoreCase)) ||
                            (reader.LocalName == "ContentType" &&
                                (reader.Value.Contains("macroEnabled", StringComparison.OrdinalIgnoreCase) ||
                                    reader.Value.Contains("vbaProject", StringComparison.OrdinalIgnoreCase))) ||
                            (reader.LocalName == "action" &&
                                reader.Value.Contains("program", StringComparison.OrdinalIgnoreCase)))
                        {
                            Fail("Külső hivatkozás vagy aktív Office-tartalom található a kimenetben.");
                        }

                        // A relationship Target must be relative; an absolute URI, a backslash or
                        // a leading slash, such as /word/x.xml, is rejected.
                        if (reader.LocalName == "Target" && (Uri.TryCreate(reader.Value, UriKind.Absolute, out _) ||
                                reader.Value.Contains('\\') || reader.Value.StartsWith('/')))
                        {
                            Fail("Abszolút dokumentumhivatkozás található a kimenetben.");
                        }
                    }
                    // MoveToElement returns the reader from the last attribute to the element, so
                    // the LocalName test below sees the element name again.
                    reader.MoveToElement();
                }

                if (reader.LocalName is "instrText" or "f" or "definedName")
                {
                    // XElement.Value joins all text inside the element, so a field code or formula
                    // split over several child nodes is tested as one string.
                    using var subtree = reader.ReadSubtree();
                    var expression = System.Xml.Linq.XElement.Load(subtree).Value;
                    ValidateExpression(expression);
                }
            }
        }
    }

    private static void ValidateExpression(string value)
    {
        // Word boundaries mean =HYPERLINK("x") matches while LINKED does not; the 100 ms limit
        // makes Regex throw RegexMatchTimeoutException instead of running on.
        if (System.Text.RegularExpressions.Regex.IsMatch(
            value,
            @"(?i)\b(DDE(?:AUTO)?|INCLUDE(?:TEXT|PICTURE)?|LINK|EMBED|MACROBUTTON|ADDIN|HYPERLINK|WEBSERVICE|RTD|CALL|REGISTER(?:\.ID)?|EXEC|RUN|SQL\.REQUEST)\b",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100)))
        {
            Fail("Külső vagy aktív mező/képlet található a konvertált dokumentumban.");
        }
    }

    /// <summary>
    /// Maps a tool id to the input extension, output extension and the LibreOffice import and
    /// export filter names.
    /// </summary>
    private static (string Input, string Output, string InputFilter, string OutputFilter) Pair(string id) => id switch
    {
        "office.doc_docx" => (".doc", ".docx", "MS Word 97", "Office Open XML Text"),
        "office.xls_xlsx" => (".xls", ".xlsx", "MS Excel 97", "Calc MS Excel 2007 XML"),
        "office.ppt_pptx" => (".ppt", ".pptx", "MS PowerPoint 97", "Impress MS PowerPoint 2007 XML"),
        _ => throw new UserOperationException("Ismeretlen régi Office-művelet.")
    };

    /// <summary>
    /// Returns the normalised full path. For a source the file itself and every ancestor must exist
    /// and not be reparse points; for an output the walk starts at the parent folder because the
    /// file does not exist yet.
    /// </summary>
    internal static string CheckPath(string path, bool source)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            path.Any(char.IsControl))
        {
            Fail("Teljes helyi fájlelérési út szükséges.");
        }

        var candidate = Path.GetFullPath(path);
        // The span from index 2 skips the drive colon, so any later colon, as in C:\a.doc:stream,
        // is rejected along with UNC paths and network drives.
        if (candidate.StartsWith(@"\\", StringComparison.Ordinal) ||
            candidate.AsSpan(2).Contains(':') ||
            new DriveInfo(Path.GetPathRoot(candidate)!).DriveType == DriveType.Network)
        {
            Fail("Hálózati, eszköz- és alternatív adatfolyam-elérés nem támogatott.");
        }

        var segment = source ? candidate : Path.GetDirectoryName(candidate)!;
        while (segment != null)
        {
            // File.GetAttributes throws if a segment does not exist, so a missing output directory
            // fails here as an exception rather than through Fail.
            if ((File.GetAttributes(segment) & FileAttributes.ReparsePoint) != 0)
            {
                Fail("Hivatkozás helyett az eredeti helyi fájlt válaszd.");
            }
            segment = Path.GetDirectoryName(segment);
        }

        return candidate;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        StringBuilder path,
        uint size,
        uint flags);

    internal static void VerifyPath(Microsoft.Win32.SafeHandles.SafeFileHandle handle, string expected)
    {
        // The buffer holds 32,768 characters; a return of zero means the call failed, and a value
        // at or above capacity means the path did not fit.
        var builder = new StringBuilder(32768);
        var length = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
        if (length == 0 || length >= builder.Capacity)
        {
            Fail("A fájl tényleges elérési útja nem ellenőrizhető.");
        }

        var actual = builder.ToString();
        // The final path comes back with the \\?\ prefix, so \\?\C:\Docs\a.doc is shortened to
        // C:\Docs\a.doc before the case-insensitive comparison.
        if (actual.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            actual = actual[4..];
        }

        if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
        {
            Fail("A fájl elérési útja átirányításra került.");
        }
    }

    private static void Fail(string message) => throw new UserOperationException(message);
}

/// <summary>
/// Keeps open handles on a directory and every ancestor until it is disposed.
/// </summary>
internal sealed class DirectoryLease : IDisposable
{
    private readonly List<Microsoft.Win32.SafeHandles.SafeFileHandle> handles = new();

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
        string path,
        uint access,
        uint share,
        IntPtr security,
        uint creation,
        uint flags,
        IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        StringBuilder path,
        uint size,
        uint flags);

    internal static DirectoryLease Acquire(string path)
    {
        var lease = new DirectoryLease();
        try
        {
            var segments = new Stack<string>();
            // A Stack enumerates the last push first, so for C:\A\B the folders are opened in the
            // order C:\, C:\A, C:\A\B.
            for (string? current = path; current != null; current = Path.GetDirectoryName(current))
            {
                segments.Push(current);
            }

            foreach (var current in segments)
            {
                var handle = CreateFileW(
                    current,
                    access: 0x81,
                    share: 0x03,
                    IntPtr.Zero,
                    creation: 3,
                    flags: 0x02200000,
                    IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    handle.Dispose();
                    throw new UserOperationException("A dokumentum mappája nem zárolható a feldolgozás idejére.");
                }

                // The handle is added before the checks, so the catch block's Dispose also closes
                // it when a later check throws.
                lease.handles.Add(handle);
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new UserOperationException("Átirányított dokumentummappa nem használható.");
                }

                var builder = new StringBuilder(32768);
                var found = GetFinalPathNameByHandleW(handle, builder, (uint)builder.Capacity, 0);
                // Both sides lose trailing backslashes, so a root such as C:\ compares as C:
                // against its resolved path.
                var actual = PathPrefix.TrimStartPrefix(builder.ToString()).TrimEnd('\\');
                var expected = current.TrimEnd('\\');
                if (found == 0 || found >= builder.Capacity ||
                    !actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UserOperationException("A dokumentummappa tényleges elérési útja megváltozott.");
                }
            }

            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Handles are closed in reverse order of opening, deepest folder first; Clear lets a
        // repeated Dispose do nothing.
        for (int i = handles.Count - 1; i >= 0; i--)
        {
            handles[i].Dispose();
        }

        handles.Clear();
    }
}

internal static class PathPrefix
{
    /// <summary>
    /// Removes the \\?\ prefix of a final path name and leaves any other string unchanged.
    /// </summary>
    internal static string TrimStartPrefix(this string value)
    {
        return value.StartsWith(@"\\?\", StringComparison.Ordinal) ? value[4..] : value;
    }
}
