/*
 * Removes reviewer comments from Office documents by rebuilding the package without them. For
 * .docx, ProcessPackageAsync reads every zip entry into memory and checks its name, size, CRC and
 * XML. It rejects signatures, macros, encryption and any comment storage other than the single
 * word/comments.xml part. It then drops that part and its relationships, its content-type override
 * and the comment markers in the remaining XML, and writes a new zip to the output stream. Other
 * accepted extensions are passed to ClassicPackageCommentsProcessor, and failures surface as
 * UserOperationException with user-facing messages.
 */
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Documents;

public sealed class OfficeCommentsProcessor : Belsarel.Rentalor.Core.IFileProcessor
{
    /// <summary>
    /// 200 &lt;&lt; 20 is 209,715,200 bytes (200 MiB). It caps the source file size, the sum of
    /// declared uncompressed entry sizes and the bytes actually decompressed.
    /// </summary>
    private const long MaximumBytes = 200L << 20;
    /// <summary>
    /// 20 MiB per XML part, checked on the raw bytes and reused as the reader's character limit.
    /// </summary>
    private const int MaximumXmlBytes = 20 << 20;
    /// <summary>
    /// The only comment part and comment relationship part the cleaner accepts; any other comment
    /// storage is refused rather than partly cleaned.
    /// </summary>
    private const string CommentPart = "word/comments.xml";
    private const string CommentRels = "word/_rels/comments.xml.rels";
    private const string CommentContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.comments+xml";
    private const string MainContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml";

    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    /// <summary>
    /// Word elements are recognised in both the transitional and the strict namespace.
    /// </summary>
    private static readonly string[] WordNamespaces =
    [
        "http://schemas.openxmlformats.org/wordprocessingml/2006/main",
        "http://purl.oclc.org/ooxml/wordprocessingml/main"
    ];
    /// <summary>
    /// Relationship types must equal one of these prefixes plus a suffix exactly; see
    /// IsRelationship.
    /// </summary>
    private static readonly string[] OfficeRelationships =
    [
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships/",
        "http://purl.oclc.org/ooxml/officeDocument/relationships/"
    ];

    public bool CanProcess(string id) => id == "privacy.office_comments";

    /// <summary>
    /// The output extension depends on the source format, so this overload cannot answer and always
    /// throws.
    /// </summary>
    public string GetOutputSuffix(string id, ImageOptions options) =>
        throw new UserOperationException("A megjegyzéstisztítás kimenetéhez a forrásfájl formátuma szükséges.");

    /// <summary>
    /// Returns the lowercased source extension so the output keeps the input's format, and throws
    /// for any other id or extension.
    /// </summary>
    public string GetOutputSuffix(string id, string sourcePath, ImageOptions options)
    {
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (!CanProcess(id) || (extension != ".docx" && extension != ".xlsx" && extension != ".pptx"))
            throw new UserOperationException("A megjegyzések eltávolításához DOCX-, XLSX- vagy PPTX-dokumentum szükséges.");
        return extension;
    }

    public async Task ProcessAsync(string id, string sourcePath, Stream output, ImageOptions options,
        Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The result is discarded; the call only validates id and extension before any file is
        // opened.
        GetOutputSuffix(id, sourcePath, options);
        try
        {
            // Only DOCX is handled in this class; XLSX and PPTX go to the other processor.
            if (Path.GetExtension(sourcePath).Equals(".docx", StringComparison.OrdinalIgnoreCase))
                await ProcessPackageAsync(sourcePath, output, progress, token).ConfigureAwait(false);
            else
                await ClassicPackageCommentsProcessor.ProcessAsync(sourcePath, output, progress, token)
                    .ConfigureAwait(false);
        }
        catch (XmlException)
        {
            // XmlException comes from ReadXml, e.g. a prohibited DTD or malformed markup.
            throw new UserOperationException("Hibás vagy nem biztonságos XML-rész az Office-dokumentumban.");
        }
        catch (InvalidDataException)
        {
            // InvalidDataException is raised for zip data the archive reader cannot decode.
            throw new UserOperationException("Sérült, titkosított vagy nem támogatott Office-csomag.");
        }
    }

    private static async Task ProcessPackageAsync(string sourcePath, Stream output, Action<double> progress,
        CancellationToken token)
    {
        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files over 200 MiB are rejected before the zip is inspected.
        if (source.Length <= 0 || source.Length > MaximumBytes) Fail("A DOCX-dokumentum legfeljebb 200 MiB lehet.");
        ZipContainerGuard.Validate(source);
        // leaveOpen is true because the FileStream is disposed by its own using declaration.
        using var zip = new ZipArchive(source, ZipArchiveMode.Read, true);
        if (zip.Entries.Count is < 1 or > 10000) Fail("A DOCX-csomag legfeljebb 10000 részt tartalmazhat.");
        // contents keeps the raw bytes of every entry, xml holds parsed copies of .xml and .rels
        // parts that later steps edit in place, and names is case-insensitive so two entries
        // differing only in case count as duplicates.
        var contents = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var xml = new Dictionary<string, XDocument>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // declared sums header sizes and actual sums bytes really decompressed; both are held to
        // MaximumBytes.
        long declared = 0, actual = 0;
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            ValidateName(entry.FullName);
            if (entry.IsEncrypted) Fail("Titkosított DOCX-csomagrész nem tisztítható.");
            // The upper 16 bits of the external attributes hold a Unix mode, and 0xf000 selects
            // its file type. Only 0 (no mode), 0x4000 (directory) and 0x8000 (regular file) pass,
            // so symlinks (0xA000) fail. Bit 0x400 is the Windows reparse-point attribute.
            int mode = entry.ExternalAttributes >> 16 & 0xf000;
            if (!names.Add(entry.FullName) || (mode is not (0 or 0x4000 or 0x8000)) || (entry.ExternalAttributes & 0x400) != 0)
                Fail("Ismétlődő vagy nem biztonságos DOCX-csomagrész.");
            if (entry.FullName.Contains("signature", StringComparison.OrdinalIgnoreCase) ||
                entry.FullName.Contains("encrypt", StringComparison.OrdinalIgnoreCase) ||
                entry.FullName.Contains("vbaProject", StringComparison.OrdinalIgnoreCase))
                Fail("Aláírt, titkosított vagy makrót tartalmazó dokumentum nem tisztítható.");
            // Written as a subtraction so the sum cannot overflow. With 150 MiB already declared,
            // a 60 MiB entry fails because 60 > 200 − 150.
            if (entry.Length < 0 || entry.Length > MaximumBytes - declared) Fail("A DOCX-csomag kibontott mérete legfeljebb 200 MiB lehet.");
            declared += entry.Length;
            // Any other part starting with word/comments, such as an extended comments part, means
            // comments stored in a way this cleaner does not handle.
            if (entry.FullName.StartsWith("word/comments", StringComparison.OrdinalIgnoreCase) && entry.FullName != CommentPart)
                UnsupportedComments();
            using var input = entry.Open();
            using var memory = new MemoryStream();
            var chunk = new byte[80 * 1024];
            // CRC-32 starts from all ones; the complement is taken at the comparison after
            // reading.
            uint crc = uint.MaxValue;
            int read;
            while ((read = await input.ReadAsync(chunk, token).ConfigureAwait(false)) != 0)
            {
                actual += read;
                // Reading stops as soon as the output exceeds the header's size, so an understated
                // header cannot make the loop decompress unbounded data.
                if (actual > MaximumBytes || memory.Length + read > entry.Length) Fail("Érvénytelen kibontott DOCX-méret.");
                // Table-driven update of the reflected CRC-32, one byte at a time.
                foreach (byte value in chunk.AsSpan(0, read)) crc = CrcTable[(crc ^ value) & 0xff] ^ (crc >> 8);
                memory.Write(chunk, 0, read);
            }
            // Both the decompressed length and the CRC must match the zip header.
            if (memory.Length != entry.Length || ~crc != entry.Crc32) Fail("Sérült DOCX-csomag (CRC).");
            byte[] bytes = memory.ToArray();
            contents.Add(entry.FullName, bytes);
            // Only .xml and .rels parts are parsed; other parts are copied byte for byte.
            if (entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ||
                entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
            {
                XDocument document = ReadXml(bytes, token);
                foreach (XElement element in document.Descendants())
                {
                    string name = element.Name.LocalName;
                    if (name is "Signature" or "encryption-data")
                        Fail("Aláírt vagy titkosított dokumentum nem tisztítható.");
                    // Comment metadata elements from the Word extension namespaces mean threaded
                    // or modern comments, which are refused.
                    if (element.Name.NamespaceName.Contains("schemas.microsoft.com/office/word", StringComparison.Ordinal) &&
                        name is "commentsEx" or "commentsIds" or "commentsExtensible" or "people")
                        UnsupportedComments();
                    // Word comment elements found anywhere except the standard comment part are
                    // also refused.
                    if (IsWord(element) && name is "comments" or "comment" && entry.FullName != CommentPart)
                        UnsupportedComments();
                }
                xml.Add(entry.FullName, document);
            }
            // The reading phase reports progress from 0 to 35 percent.
            progress(35.0 * contents.Count / zip.Entries.Count);
        }
        // A usable main part must exist with a Word document root and a body child.
        if (!xml.TryGetValue("word/document.xml", out XDocument? main) || main.Root is null ||
            !IsWord(main.Root) || main.Root.Name.LocalName != "document" || main.Root.Element(main.Root.Name.Namespace + "body") is null)
            Fail("Hiányos vagy nem támogatott DOCX-fődokumentum.");
        if (!xml.TryGetValue("[Content_Types].xml", out XDocument? types) || types.Root?.Name != ContentTypes + "Types")
            Fail("Hiányzó DOCX-tartalomtípusok.");
        // The package relationships must be present; their entries are checked in the relationship
        // loop below.
        if (!xml.TryGetValue("_rels/.rels", out XDocument? rootRelationships))
            Fail("Hiányzó DOCX-csomagkapcsolatok.");
        // removed lists parts left out of the output; changed lists parts written from their
        // edited XDocument instead of the original bytes.
        var removed = new HashSet<string>(StringComparer.Ordinal);
        var changed = new HashSet<string>(StringComparer.Ordinal);
        var overrides = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool hasMain = false, hasComment = false;
        // ToArray takes a snapshot so entry.Remove() inside the loop does not disturb the
        // enumeration.
        foreach (XElement entry in types.Root.Elements().ToArray())
        {
            token.ThrowIfCancellationRequested();
            string contentType = (string?)entry.Attribute("ContentType") ?? "";
            if (contentType.Contains("macroEnabled", StringComparison.OrdinalIgnoreCase) ||
                contentType.Contains("digital-signature", StringComparison.OrdinalIgnoreCase))
                Fail("Makrós vagy aláírt dokumentum nem tisztítható.");
            bool overrideEntry = entry.Name == ContentTypes + "Override";
            if (!overrideEntry && entry.Name != ContentTypes + "Default") Fail("Érvénytelen DOCX-tartalomtípus-bejegyzés.");
            string? part = (string?)entry.Attribute("PartName");
            // Override entries need a PartName starting with '/' that no other override uses,
            // compared case-insensitively.
            if (overrideEntry && (part is null || !part.StartsWith('/') || !overrides.Add(part))) Fail("Érvénytelen vagy ismételt DOCX-tartalomtípus.");
            // continue skips the comment checks for the main part once its type is confirmed.
            if (part == "/word/document.xml")
            {
                if (contentType != MainContentType) Fail("Csak szabványos DOCX-dokumentum támogatott.");
                hasMain = true;
                continue;
            }
            // Comment-like content types are accepted only as the exact Override for
            // /word/comments.xml; a Default entry of that kind fails because overrideEntry is
            // false. An accepted override is deleted from the content types.
            if (contentType.Contains("comment", StringComparison.OrdinalIgnoreCase) ||
                contentType.Contains(".people+", StringComparison.OrdinalIgnoreCase))
            {
                if (!overrideEntry || part is not ("/word/comments.xml") || contentType != CommentContentType)
                    UnsupportedComments();
                hasComment = true;
                entry.Remove();
                changed.Add("[Content_Types].xml");
                continue;
            }
            // An override for the comment part with a non-comment content type is inconsistent.
            if (part == "/word/comments.xml")
                Fail("Hibás megjegyzésrész-tartalomtípus.");
        }
        if (!hasMain) Fail("Hiányzó DOCX-fődokumentum-tartalomtípus.");
        int mainRelationships = 0, commentRelationships = 0;
        foreach (var item in xml.Where(x => x.Key.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)))
        {
            token.ThrowIfCancellationRequested();
            XElement? relations = item.Value.Root;
            if (relations?.Name != PackageRelationships + "Relationships") Fail("Érvénytelen DOCX-kapcsolatlista.");
            // Relationship Ids must be unique within each .rels part.
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (XElement relation in relations.Elements().ToArray())
            {
                string type = (string?)relation.Attribute("Type") ?? "";
                string target = (string?)relation.Attribute("Target") ?? "";
                string? mode = (string?)relation.Attribute("TargetMode");
                string? id = (string?)relation.Attribute("Id");
                if (relation.Name != PackageRelationships + "Relationship" || string.IsNullOrWhiteSpace(id) ||
                    !identifiers.Add(id) || string.IsNullOrEmpty(type) || string.IsNullOrEmpty(target) ||
                    mode is not (null or "Internal" or "External")) Fail("Hibás DOCX-kapcsolat.");
                // Internal targets are compared as raw strings by the checks below, which do not
                // decode percent-encoding, so encoded internal targets are refused.
                if (mode != "External" && target.Contains('%'))
                    Fail("Kódolt belső DOCX-kapcsolatok tisztítása még nem támogatott.");
                if (type.Contains("digital-signature", StringComparison.OrdinalIgnoreCase) ||
                    type.Contains("vbaProject", StringComparison.OrdinalIgnoreCase))
                    Fail("Aláírt vagy makrós dokumentum nem tisztítható.");
                // The package's main-document relationship must point at word/document.xml and is
                // counted so that exactly one is required.
                if (item.Key == "_rels/.rels" && IsRelationship(type, "officeDocument"))
                {
                    if (mode == "External" || target is not ("word/document.xml" or "/word/document.xml"))
                        Fail("Nem szabványos DOCX-fődokumentum-elhelyezés.");
                    mainRelationships++;
                }
                // The only comment relationship kept for removal is the plain comments type from
                // document.xml.rels to comments.xml; it is removed, and its part is marked for
                // rewriting.
                if (type.Contains("comment", StringComparison.OrdinalIgnoreCase) ||
                    type.EndsWith("/people", StringComparison.OrdinalIgnoreCase))
                {
                    if (item.Key != "word/_rels/document.xml.rels" || !IsRelationship(type, "comments") ||
                        mode == "External" || target is not ("comments.xml" or "/word/comments.xml"))
                        UnsupportedComments();
                    commentRelationships++;
                    relation.Remove();
                    changed.Add(item.Key);
                }
                // The comment part's relationship file is dropped together with the comment part,
                // so only external hyperlinks are allowed in it.
                if (item.Key == CommentRels)
                {
                    if (!IsRelationship(type, "hyperlink") || mode != "External")
                        Fail("Képet vagy beágyazott mellékletet tartalmazó megjegyzés tisztítása még nem támogatott.");
                }
                else if (!IsRelationship(type, "comments") && mode != "External" && ResolvesToComments(item.Key, target))
                {
                    // Any other internal relationship that reaches comments.xml would dangle once
                    // the part is removed.
                    UnsupportedComments();
                }
            }
        }
        if (mainRelationships != 1 || commentRelationships > 1) Fail("Érvénytelen DOCX-fődokumentum- vagy megjegyzéskapcsolat.");
        bool hasCommentPart = contents.ContainsKey(CommentPart);
        // The comment part, its override and exactly one relationship must appear together or not
        // at all. For example, comments.xml without a relationship fails, as does a
        // comments.xml.rels without comments.xml.
        if (hasCommentPart != hasComment || hasCommentPart != (commentRelationships == 1) ||
            (contents.ContainsKey(CommentRels) && !hasCommentPart)) Fail("Hiányos vagy nem szabványos DOCX-megjegyzéscsomag.");
        if (hasCommentPart)
        {
            if (!xml.TryGetValue(CommentPart, out XDocument? comments) || comments.Root is null ||
                !IsWord(comments.Root) || comments.Root.Name.LocalName != "comments") Fail("Hibás DOCX-megjegyzésrész.");
            // Adding CommentRels even when it is absent does no harm, because removed only filters
            // entries that exist.
            removed.Add(CommentPart);
            removed.Add(CommentRels);
        }
        // Range and reference markers are stripped from every remaining XML part, including
        // headers, footers and notes.
        foreach (var item in xml)
        {
            token.ThrowIfCancellationRequested();
            if (removed.Contains(item.Key)) continue;
            // Matches are collected first so removing them does not invalidate the Descendants
            // enumeration.
            XElement[] markers = item.Value.Descendants().Where(e => IsWord(e) &&
                e.Name.LocalName is "commentRangeStart" or "commentRangeEnd" or "commentReference").ToArray();
            if (markers.Length == 0) continue;
            foreach (XElement marker in markers) marker.Remove();
            changed.Add(item.Key);
        }
        // The whole package is built in memory, so output receives nothing if a check,
        // cancellation or write fails before the copy.
        using var buffer = new MemoryStream();
        // leaveOpen keeps buffer usable after disposing the archive, which writes the central
        // directory.
        using (var result = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                if (removed.Contains(entry.FullName)) continue;
                // Entries keep their original order and timestamps but are recompressed.
                var outputEntry = result.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                outputEntry.LastWriteTime = entry.LastWriteTime;
                // Parts in changed were parsed earlier, so xml always has an entry for them.
                byte[] bytes = changed.Contains(entry.FullName) ? Serialize(xml[entry.FullName]) : contents[entry.FullName];
                using var destination = outputEntry.Open();
                await destination.WriteAsync(bytes, token).ConfigureAwait(false);
            }
        }
        // Everything after reading is reported as one step to 95 percent.
        progress(95);
        token.ThrowIfCancellationRequested();
        buffer.Position = 0;
        await buffer.CopyToAsync(output, 81920, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves a relationship target against the directory of the part that owns the .rels file
    /// and compares the result with the comment part path. From word/_rels/document.xml.rels the
    /// directory is word/, so ../word/comments.xml becomes word, (pop), word, comments.xml and
    /// matches. _rels/.rels contains no "/_rels/", so its targets resolve from the package root.
    /// </summary>
    private static bool ResolvesToComments(string relationshipPath, string target)
    {
        // Targets with characters this normaliser does not handle fall back to a substring test
        // for comments.
        if (target.Contains('\\') || target.Contains('%') || target.Contains('#') || target.Contains('?') || target.Contains(':'))
            return target.Contains("comments", StringComparison.OrdinalIgnoreCase);
        string sourceDirectory = relationshipPath.Contains("/_rels/", StringComparison.Ordinal)
            ? relationshipPath[..(relationshipPath.LastIndexOf("/_rels/", StringComparison.Ordinal) + 1)] : "";
        string combined = target.StartsWith('/') ? target[1..] : sourceDirectory + target;
        var parts = new List<string>();
        foreach (string part in combined.Split('/'))
        {
            switch (part)
            {
                case "": case ".":
                    continue;
                case "..":
                    // A ".." that would climb above the package root cannot name the comment part.
                    if (parts.Count == 0) return false;
                    parts.RemoveAt(parts.Count - 1);
                    break;
                default:
                    parts.Add(part);
                    break;
            }
        }
        return string.Join('/', parts).Equals(CommentPart, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires an exact match of prefix plus suffix, so longer types such as commentsExtended do
    /// not count as comments.
    /// </summary>
    private static bool IsRelationship(string type, string suffix) => OfficeRelationships.Any(prefix => type == prefix + suffix);

    private static bool IsWord(XElement element) => WordNamespaces.Contains(element.Name.NamespaceName);

    private static void UnsupportedComments() =>
        Fail("Csak a szokásos DOCX-megjegyzések támogatottak; modern, szálas vagy eltérően tárolt megjegyzés nem tisztítható.");

    /// <summary>
    /// DoesNotReturn lets nullable analysis treat values as set after a Fail guard, such as main
    /// and types after the TryGetValue checks.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Fail(string message) => throw new UserOperationException(message);

    /// <summary>
    /// Parses in two passes over the same bytes. The first streams through the nodes to enforce the
    /// depth limit of 128 and honour cancellation without building a tree. The second loads the
    /// document. DTDs are prohibited and no resolver is set, so external entities are not fetched.
    /// </summary>
    internal static XDocument ReadXml(byte[] bytes, CancellationToken token)
    {
        if (bytes.Length > MaximumXmlBytes) Fail("Egy Office XML-rész legfeljebb 20 MiB lehet.");
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumXmlBytes };
        using var scan = new MemoryStream(bytes, false);
        using (var reader = XmlReader.Create(scan, settings))
        {
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                if (reader.Depth > 128) Fail("Túl mélyen beágyazott Office XML-rész.");
            }
        }
        // Rewinds so the second reader starts at the beginning of the bytes.
        scan.Position = 0;
        using var parsed = XmlReader.Create(scan, settings);
        // PreserveWhitespace keeps significant spaces in text when the part is serialised again.
        return XDocument.Load(parsed, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Rejects zip entry names that are absolute, use backslashes, drive colons or percent-escapes,
    /// or contain empty, dot, dot-dot or Windows-invalid segments. A trailing slash is trimmed
    /// first so directory entries pass.
    /// </summary>
    internal static void ValidateName(string name)
    {
        if (name.StartsWith('/') || name.Contains('\\') || name.Contains(':') || name.Contains('%'))
            Fail("Nem biztonságos DOCX-csomagútvonal.");
        foreach (string part in name.TrimEnd('/').Split('/'))
        {
            string device = part.Split('.')[0].ToUpperInvariant();
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                part.Any(c => c < ' ' || "<>\"|?*".Contains(c)) || device is "CON" or "PRN" or "AUX" or "NUL" ||
                device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && "123456789¹²³".Contains(device[3]))
                Fail("Nem biztonságos DOCX-csomagútvonal.");
        }
    }

    /// <summary>
    /// Writes UTF-8 without a byte-order mark and without indentation, so edited parts keep their
    /// text layout.
    /// </summary>
    internal static byte[] Serialize(XDocument document)
    {
        using var output = new MemoryStream();
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
        using (var writer = XmlWriter.Create(output, settings)) document.Save(writer);
        return output.ToArray();
    }

    /// <summary>
    /// Standard reflected CRC-32 table, polynomial 0xEDB88320 as used by zip, shared with other
    /// code in the assembly.
    /// </summary>
    internal static readonly uint[] CrcTable = CreateCrcTable();
    private static uint[] CreateCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; i++)
        {
            uint value = i;
            // Each of the eight shifts XORs in the polynomial when the bit shifted out was set.
            for (int j = 0; j < 8; j++) value = (value >> 1) ^ ((value & 1) != 0 ? 0xedb88320 : 0);
            table[i] = value;
        }
        return table;
    }
}
