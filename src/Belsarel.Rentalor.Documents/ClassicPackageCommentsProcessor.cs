/*
 * Strips classic comments from an .xlsx or .pptx package, plus PowerPoint comment-author lists
 * and, for workbooks, the VML note drawings. ProcessAsync reads every zip entry into memory while
 * enforcing size, count and CRC limits, and parses the XML-like parts. It then checks content
 * types and relationships, finds each classic comment part through a relationship, and collects
 * the parts to drop in a removed set. Parts whose parsed XML was edited go into a changed set. The
 * package is rebuilt from those two sets into a memory buffer and copied to the output only after
 * every check has passed. Any failure throws through Fail or Unsupported before anything is
 * written to the output.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Belsarel.Rentalor.Documents;

/// <summary>Removes classic (flat, non-nested) Excel/PowerPoint comments and authors, along with their note VML drawings.</summary>
internal static class ClassicPackageCommentsProcessor
{
    /// <summary>
    /// Caps both the file on disk and the total unpacked size, at 200 × 1024 × 1024 bytes.
    /// </summary>
    private const long MaximumBytes = 209_715_200L;
    /// <summary>
    /// Root namespace of [Content_Types].xml, whose Default and Override children are read and
    /// edited below.
    /// </summary>
    private static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Relationship-type prefixes, each ending in a slash so that IsType can append a suffix. Where
    /// the same URIs are compared with attribute namespaces, the trailing slash is trimmed off
    /// first.
    /// </summary>
    private static readonly string[] Relationships =
        [
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships/",
            "http://purl.oclc.org/ooxml/officeDocument/relationships/",
        ];

    /// <summary>
    /// Each format is accepted in either of its two root namespaces, and every namespace check
    /// tests membership in the pair.
    /// </summary>
    private static readonly string[] Spreadsheet = ["http://schemas.openxmlformats.org/spreadsheetml/2006/main", "http://purl.oclc.org/ooxml/spreadsheetml/main"];
    private static readonly string[] Presentation = ["http://schemas.openxmlformats.org/presentationml/2006/main", "http://purl.oclc.org/ooxml/presentationml/main"];
    private static readonly XNamespace Vml = "urn:schemas-microsoft-com:vml";
    private static readonly XNamespace ExcelVml = "urn:schemas-microsoft-com:office:excel";
    /// <summary>
    /// Exact content types for the parts this class removes. Any other comment-like type is
    /// rejected through SensitiveType.
    /// </summary>
    private const string SpreadsheetComments = "application/vnd.openxmlformats-officedocument.spreadsheetml.comments+xml";
    private const string PresentationComments = "application/vnd.openxmlformats-officedocument.presentationml.comments+xml";
    private const string PresentationAuthors = "application/vnd.openxmlformats-officedocument.presentationml.commentAuthors+xml";

    internal static async Task ProcessAsync(string
        sourcePath, Stream output, Action<double> progress, CancellationToken token)
    {
        // Only the .xlsx extension selects Excel handling, and every other extension is treated as
        // a presentation.
        bool excel = Path.GetExtension(sourcePath)
            .Equals(".xlsx", StringComparison.OrdinalIgnoreCase);
        string mainPart = excel ? "xl/workbook.xml" : "ppt/presentation.xml";

        string[] namespaceChoices = excel ? Spreadsheet : Presentation;

        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // An empty file or one over the cap fails before the archive is opened.
        if (source.Length <= 0 ||
            source.Length > MaximumBytes)
            Fail("Az Office-dokumentum legfeljebb 200 MiB lehet.");

        Core.ZipContainerGuard.Validate(source);

        // leaveOpen is true, so the FileStream is disposed by its own using declaration and not by
        // the archive.
        using var zip = new ZipArchive(source, ZipArchiveMode.Read, true);

        // An archive with no entries, or with more than 10000, is rejected.
        if (zip.Entries.Count is < 1 or > 10_000)
            Fail("Az Office-csomag legfeljebb 10000 részt tartalmazhat.");

        // Raw bytes of every entry, keyed by exact name. Parts that are not rewritten are copied
        // from here unchanged.
        var contents = new
        Dictionary<string, byte[]>(StringComparer.Ordinal);

        // Parsed XML for .xml, .rels and .vml entries only. Relationship and content-type edits
        // are made on these trees in place.
        var documents = new
        Dictionary<string, XDocument>(StringComparer.Ordinal);

        // Compared case-insensitively, so two names that differ only in letter case count as
        // duplicates.
        var caseNames = new
        HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // declared sums the sizes stated in the entry headers; actual counts the bytes really
        // inflated across all entries. Both are held under MaximumBytes.
        long declared = 0, actual = 0;

        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();

            OfficeCommentsProcessor.ValidateName(entry.FullName);

            // The upper 16 bits of ExternalAttributes carry a Unix-style mode, and masking with
            // 61440 (0xF000) keeps its file-type field. Only 0, 16384 (0x4000) and 32768 (0x8000)
            // pass.
            int type = (entry.ExternalAttributes >> 16) &
                       61440;

            // Rejects encrypted entries, case-insensitive duplicate names, other file types, and
            // any entry whose low attribute word has bit 0x400 set.
            if (entry.IsEncrypted || !caseNames.Add(entry.FullName) ||
                type is not (0 or 16384 or 32768) ||
                (entry.ExternalAttributes & 1024) !=
                0)
                Fail("Titkosított, ismételt vagy nem biztonságos Office-csomagrész.");

            if (entry.FullName.Contains("signature", StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains("encrypt", StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains("vbaProject", StringComparison.OrdinalIgnoreCase))
                Fail("Aláírt, titkosított vagy makrós dokumentum nem tisztítható.");

            // Written as MaximumBytes - declared rather than declared + entry.Length, so the
            // running sum cannot overflow. A negative header size also fails.
            if (entry.Length < 0 ||
                entry.Length > MaximumBytes - declared)
                Fail("A kibontott dokumentum meghaladja a 200 MiB korlátot.");

            declared += entry.Length;

            using var input = entry.Open();

            using var memory = new MemoryStream();

            var chunk = new byte[81_920];

            uint crc = uint.MaxValue;

            int read;

            // Inflates in 81920-byte chunks. Reading stops with a failure as soon as the entry
            // exceeds its declared length or the whole package exceeds the cap, so a false header
            // cannot make the buffer grow past either limit.
            while ((read = await input.ReadAsync(chunk,
                       token).ConfigureAwait(false)) != 0)
            {
                actual += read;

                if (actual > MaximumBytes ||
                    memory.Length + read > entry.Length)
                    Fail("Hibás kibontott dokumentumméret.");

                // Table-driven CRC-32 update, starting from all ones. The result is inverted
                // before it is compared with the CRC stored for the entry.
                foreach (byte b in chunk.AsSpan(0, read))
                    crc =
                        OfficeCommentsProcessor.CrcTable[(crc ^ b) & 255] ^ (crc >> 8);

                memory.Write(chunk, 0, read);
            }

            // The length must also match exactly, which catches an entry that inflates to fewer
            // bytes than its header states.
            if (
                memory.Length != entry.Length ||
                ~crc != entry.Crc32
            )
                Fail("Sérült Office-csomag (CRC).");

            var bytes = memory.ToArray();

            contents.Add(entry.FullName, bytes);

            // Only parts with these extensions are parsed and inspected; any other part is kept as
            // raw bytes.
            if (entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith(".vml", StringComparison.OrdinalIgnoreCase))
            {
                var document = OfficeCommentsProcessor.ReadXml(bytes, token);

                documents.Add(entry.FullName, document);

                // Rejects signature or encryption markup anywhere. It also rejects elements whose
                // namespace contains "schemas.microsoft.com/office/" and whose name looks like
                // modern comment or person data. The classic VML namespaces
                // ("urn:schemas-microsoft-com:...") use hyphens, so they never match this
                // substring.
                foreach (var element in document.Descendants())
                {
                    string name = element.Name.LocalName;

                    if (name is "Signature" or "encryption-data")
                        Fail("Aláírt vagy titkosított dokumentum nem tisztítható.");

                    if (element.Name.NamespaceName.Contains(
                            "schemas.microsoft.com/office/", StringComparison.Ordinal) &&
                        (element.Name.LocalName.Contains("comment", StringComparison.OrdinalIgnoreCase) ||
                         element.Name.LocalName is "personList" or "person" or "author" or "authorLst"
                             or "cmLst" or "cm" or "cmAuthorLst"))
                        Unsupported();
                }
            }

            // Reading takes progress from 0 to 35, in proportion to the entries done.
            progress(35.0 * contents.Count / zip.Entries.Count);
        }

        // The main part must exist at its fixed path, with the expected root element in one of the
        // format's two namespaces.
        if (!documents.TryGetValue(mainPart, out var main) || main.Root is null || !namespaceChoices.Contains(main.Root.Name.NamespaceName) || main.Root.Name.LocalName != (excel ? "workbook" : "presentation"))
            Fail("Hiányos vagy nem szabványos XLSX/PPTX-fődokumentum.");

        if (!documents.TryGetValue("[Content_Types].xml", out var types) || types.Root?.Name != Ct + "Types")
            Fail("Hiányzó Office-tartalomtípusok.");

        // Overrides are keyed by part name without the leading slash, so the keys match zip entry
        // names. Default extensions are compared case-insensitively.
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);

        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var sourceComments = new HashSet<string>(StringComparer.Ordinal);

        var sourceAuthors = new HashSet<string>(StringComparer.Ordinal);

        foreach (var element in types.Root.Elements())
        {
            // A missing ContentType becomes "", which passes the substring checks below.
            string contentType = (string?)element.Attribute("ContentType") ?? "";

            if (contentType.Contains("macroEnabled", StringComparison.OrdinalIgnoreCase) || contentType.Contains("digital-signature", StringComparison.OrdinalIgnoreCase))
                Fail("Makrós vagy aláírt dokumentum nem tisztítható.");

            if (element.Name == Ct + "Default")
            {
                string? extension = (string?)element.Attribute("Extension");

                // A missing or repeated extension fails. So does a comment-like type on a Default,
                // so comment parts can only be recognised through an Override.
                if (string.IsNullOrEmpty(extension) || !defaults.TryAdd(extension, contentType) || SensitiveType(contentType))
                    Unsupported();
            }
            else
            {
                string? partName = (string?)element.Attribute("PartName");

                // Any element other than Default or Override fails here, as do part names without
                // a leading slash and repeated part names.
                if (
                    element.Name != Ct + "Override" ||
                    partName is null ||
                    !partName.StartsWith('/') ||
                    !overrides.TryAdd(partName[1..],
                        contentType)
                )
                    Fail("Érvénytelen vagy ismételt Office-tartalomtípus.");

                // Only the comments type of the current format is collected, and authors only for
                // presentations. For example, an .xlsx that declares the presentationml comments
                // type matches none of the first two branches. SensitiveType then flags it as
                // unsupported.
                if (contentType == (excel ? SpreadsheetComments : PresentationComments))
                    _ = sourceComments.Add(partName[1..]);
                else if (!excel && contentType == PresentationAuthors) _ = sourceAuthors.Add(partName[1..]);
                else if (SensitiveType(contentType)) Unsupported();
            }
        }

        string expectedMainType = excel
            ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"
            : "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml";

        // The main part needs the exact main content type, and a presentation may declare at most
        // one comment-authors part.
        if (!overrides.TryGetValue(mainPart, out string? mainType) || mainType != expectedMainType ||
            sourceAuthors.Count > 1)
            Fail("Nem támogatott fődokumentum- vagy megjegyzésszerző-típus.");

        // Every relationship in the package, gathered so that later checks can look up owners,
        // targets and inbound references.
        var relations = new List<Relation>();

        int mainRelations = 0;

        // The relationship parts are gathered from every parsed .rels entry, not only those that
        // belong to known parts.
        foreach (var relsPart in documents.Where(p => p.Key.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)))
        {
            if (relsPart.Value.Root?.Name != Rel + "Relationships")
                Fail("Hibás Office-kapcsolatlista.");

            var identifiers = new HashSet<string>(StringComparer.Ordinal);

            string owner = Owner(relsPart.Key);

            foreach (var element in relsPart.Value.Root.Elements())
            {
                string? id = (string?)element.Attribute("Id");

                string type = (string?)element.Attribute("Type") ?? "";

                string target = (string?)element.Attribute("Target") ?? "";

                string? mode = (string?)element.Attribute("TargetMode");

                // Each relationship needs a unique non-blank Id within its part, a non-empty Type
                // and Target, and a TargetMode that is absent, Internal or External.
                if (element.Name != Rel + "Relationship" || string.IsNullOrWhiteSpace(id) || !identifiers.Add(id) ||
                    type.Length == 0 || target.Length == 0 ||
                    mode is not null and not "Internal" and not "External")
                    Fail("Hibás Office-kapcsolat.");

                if (type.Contains("vbaProject", StringComparison.OrdinalIgnoreCase) || type.Contains("digital-signature", StringComparison.OrdinalIgnoreCase))
                    Fail("Makrós vagy aláírt dokumentum nem tisztítható.");

                // External targets are left null and are never resolved as package paths.
                string? targetPart = mode == "External" ? null : Resolve(owner, target);

                relations.Add(new Relation(relsPart.Key, owner,
                    id, type, targetPart, element));

                // The package-root officeDocument relationship must point at the fixed main part,
                // and exactly one must exist (checked after the loop).
                if (relsPart.Key == "_rels/.rels" && IsType(type, "officeDocument"))
                {
                    if (targetPart != mainPart)
                        Fail("Nem szabványos fődokumentum-elhelyezés.");

                    mainRelations++;
                }

                // && binds tighter than ||. A type that mentions comment but is not exactly
                // classic comments or commentAuthors is rejected, and so is any type ending in
                // /person, /persons, /authors or /people. ".../relationships/commentAuthors"
                // passes, because it ends in "/commentAuthors" and not "/authors".
                if (type.Contains("comment", StringComparison.OrdinalIgnoreCase) && !IsType(type, "comments") && !IsType(type, "commentAuthors") ||
                    (type.EndsWith("/person", StringComparison.OrdinalIgnoreCase) ||
                     type.EndsWith("/persons", StringComparison.OrdinalIgnoreCase) ||
                     type.EndsWith("/authors", StringComparison.OrdinalIgnoreCase) ||
                     type.EndsWith("/people", StringComparison.OrdinalIgnoreCase)))
                    Unsupported();
            }
        }

        if (mainRelations != 1) Fail("Hiányzó vagy ismételt Office-fődokumentum-kapcsolat.");

        // removed lists the entry names left out of the output. changed lists the parts whose
        // parsed tree is serialized again in place of the original bytes.
        var removed = new HashSet<string>(StringComparer.Ordinal);

        var changed = new HashSet<string>(StringComparer
            .Ordinal);

        // Maps each worksheet or slide to its single comments part. RemoveExcelVml later uses
        // these keys to find the sheets whose note drawings must go.
        var commentOwners = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var relationship in relations.Where(r =>
                     IsType(r.Type, "comments") ||
                     IsType(r.Type, "commentAuthors")))
        {
            bool authors = IsType(relationship.Type, "commentAuthors");

            if (relationship.Target is null)
                Fail("Külső megjegyzésrész nem támogatott.");

            // The target must be a parsed part that is also declared with the matching Override
            // type, so a comment part cannot reach this point under another content type.
            if (!documents.TryGetValue(relationship.Target, out var part) || !(authors ? sourceAuthors : sourceComments).Contains(relationship.Target))
                Fail("Hiányos vagy eltérően tárolt megjegyzésrész.");

            if (authors)
            {
                // Author lists are accepted only in presentations, and only when the main
                // presentation part owns the relationship.
                if (excel || relationship.Owner != mainPart)
                    Unsupported();

                ValidateComments(part, false, true);
            }
            else
            {
                // The owner of a comments relationship must be a worksheet or slide of the current
                // format, and it may own only one comments part.
                if (!documents.TryGetValue(relationship.Owner, out var owner) || owner.Root is null || !namespaceChoices.Contains(owner.Root.Name.NamespaceName) || owner.Root.Name.LocalName != (excel ? "worksheet" : "sld") || !commentOwners.TryAdd(relationship.Owner, relationship.Target))
                    Unsupported();

                ValidateComments(part, excel, false);
            }

            // A comment part reached through two relationships fails here rather than being
            // removed twice.
            if (!removed.Add(relationship.Target))
                Fail("Több helyről hivatkozott megjegyzésrész nem támogatott.");

            // Detaching the element edits the parsed rels tree. Adding the rels part to changed
            // makes the rebuild write that edited tree.
            relationship.Element.Remove();

            _ = changed.Add(relationship.Path);
        }

        // Every comment or author part declared in the content types must have been reached and
        // removed through some relationship.
        if (!sourceComments.Concat(sourceAuthors).All(removed.Contains))
            Fail("Árva megjegyzés- vagy szerzőrész található a csomagban.");

        // Presentation comments require exactly one author list. With no comments, zero or one
        // author list is accepted.
        if (!excel && sourceComments.Count > 0 && sourceAuthors.Count != 1)
            Fail("Hiányzik a PowerPoint-megjegyzések szerzőlistája.");

        // Iterates over a copy because the loop adds to removed. A comment part must own no
        // relationships, so a rels part of its own that still exists holds none and can go with
        // it.
        foreach (string part in removed.ToArray())
        {
            if (relations.Where(r => r.Owner == part).ToArray().Length != 0)
                Fail("Mellékletet vagy ismeretlen kapcsolatot tartalmazó megjegyzés nem tisztítható.");

            string partRelations = RelsPath(part);

            if (contents.ContainsKey(partRelations)) _ = removed.Add(partRelations);
        }

        if (excel)
            RemoveExcelVml(documents, contents, relations, commentOwners, removed, changed, token);

        // Element.Parent is null only for relationships already detached above. Any relationship
        // still attached that targets a removed part fails, unless its own rels part is itself
        // being removed.
        foreach (var rel in relations)
        {
            if (rel.Target is not null && removed.Contains(rel.Target) && rel.Element.Parent is not null && !removed.Contains(rel.Path))
                Fail("Más tartalom is hivatkozik az eltávolítandó megjegyzésrészre.");
        }

        // Every part that is kept is searched for classic comment roots or lists in any position,
        // so comment markup that sits outside a recognised comment part is rejected.
        foreach (var part in documents)
        {
            if (removed.Contains(part.Key) || part.Value.Root is null) continue;

            if (part.Value.DescendantsAndSelf().Any(e =>
                    (Spreadsheet.Contains(e.Name.NamespaceName) &&
                     e.Name.LocalName is "comments" or "comment") ||
                    (Presentation.Contains(e.Name.NamespaceName) &&
                     e.Name.LocalName is "cmLst" or "cmAuthorLst")))
                Unsupported();
        }

        // Copied with ToArray because Overrides are removed while the loop runs. PartName has its
        // leading slash trimmed so it matches the keys in removed.
        foreach (var element in types.Root.Elements().ToArray())
        {
            if (element.Name == Ct + "Override")
            {
                string? name = (string?)element.Attribute("PartName") ?? "";

                if (removed.Contains(name.TrimStart('/')))
                {
                    element.Remove();
                    _ = changed.Add("[Content_Types].xml");
                }
            }
        }

        // The vml Default is dropped only when a .vml part was removed and none remains. A
        // workbook whose only drawing was a note drawing loses the Default, while a kept .vml part
        // of any other kind keeps it.
        if (removed.Any(p => p.EndsWith(".vml", StringComparison.OrdinalIgnoreCase)) && !contents.Keys.Any(p => p.EndsWith(".vml", StringComparison.OrdinalIgnoreCase) && !removed.Contains(p)))
        {
            foreach (var element in types.Root.Elements(Ct + "Default").Where(e => ((string?)e.Attribute("Extension"))?.Equals("vml", StringComparison.OrdinalIgnoreCase) == true).ToArray())
            {
                element.Remove();
                _ = changed.Add("[Content_Types].xml");
            }
        }

        // The new package is built in memory, so the output receives nothing unless the whole
        // rebuild completes.
        using var buffer = new MemoryStream();

        // leaveOpen keeps the buffer usable after the inner archive is disposed. That disposal, at
        // the end of the using block, writes the central directory before the copy.
        using (var result = new ZipArchive(buffer, ZipArchiveMode.Create,
                   true))
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();

                if (removed.Contains(entry.FullName)) continue;

                // Entries are written again in their original order and recompressed, and their
                // timestamps are kept.
                var copy = result.CreateEntry(entry.FullName,
                    CompressionLevel.Optimal);

                copy.LastWriteTime = entry.LastWriteTime;

                using var destination = copy.Open();

                // Only parsed parts are ever added to changed, so the lookup in documents succeeds
                // for every entry that is rewritten.
                await destination.WriteAsync(
                    changed.Contains(entry.FullName)
                        ? OfficeCommentsProcessor.Serialize(documents[entry.FullName])
                        : contents[entry.FullName],
                    token).ConfigureAwait(false);
            }

        // Progress jumps from 35 to 95 once the rebuild is done. The copy to the output reports no
        // progress of its own.
        progress(95);

        token.ThrowIfCancellationRequested();

        buffer.Position = 0;

        await buffer.CopyToAsync(output, 81_920, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the VML note drawings of each worksheet that had comments, together with each
    /// sheet's legacyDrawing anchor and the relationship between them. It then fails if any part
    /// still kept holds a VML note.
    /// </summary>
    private static void RemoveExcelVml(Dictionary<string, XDocument> documents, Dictionary<string, byte[]> contents, List<Relation> relations, Dictionary<string, string> comments, HashSet<string> removed, HashSet<string> changed, CancellationToken token)
    {
        var notes = new HashSet<string>(StringComparer.Ordinal);

        foreach (string owner in comments.Keys)
        {
            token.ThrowIfCancellationRequested();

            // Copied with ToArray because each matching legacyDrawing element is removed inside
            // the loop.
            foreach (var holder in documents[owner].Descendants().Where(e => Spreadsheet.Contains(e.Name.NamespaceName) && e.Name.LocalName == "legacyDrawing").ToArray())
            {
                // Reads the id attribute in either relationship namespace, trimming the trailing
                // slash from the prefixes so they compare equal to the attribute namespace.
                string? relationshipId = holder.Attributes().SingleOrDefault(a =>
                        Relationships.Any(p => a.Name.NamespaceName == p.TrimEnd('/')) &&
                        a.Name.LocalName == "id")
                    ?.Value;

                // A null id matches no relationship, so the length check below fails along with
                // the null check.
                var related = relations.Where(r => r.Owner == owner && r.Id == relationshipId).ToArray();

                if (relationshipId is null || related.Length != 1 ||
                    !IsType(related[0].Type, "vmlDrawing") ||
                    related[0].Target is null)
                    Fail("A megjegyzés VML-horgonya hiányos.");

                string drawing = related[0].Target!;

                if (!documents.TryGetValue(drawing, out var vml)) Fail("A megjegyzés VML-rajza hiányzik.");

                ValidateNoteDrawing(vml);

                // The drawing must be claimed by only one anchor and targeted by only one
                // relationship in the whole package, and it must own no relationships.
                if (!notes.Add(drawing) || relations.Count(r => r.Target == drawing) != 1 || relations.Any(r => r.Owner == drawing))
                    Fail(
                        "Megosztott vagy külső/idegen objektumot tartalmazó megjegyzésrajz nem tisztítható.");

                _ = removed.Add(drawing);

                // Owning no relationships still allows an empty rels part to exist. That part is
                // dropped together with the drawing.
                if (contents.ContainsKey(RelsPath(drawing))) _ = removed.Add(RelsPath(drawing));

                related[0].Element.Remove();

                _ = changed.Add(related[0].Path);

                holder.Remove();

                _ = changed.Add(owner);
            }
        }

        foreach (var part in documents.Where(p => !removed.Contains(p.Key)))
        {
            // Runs after all removals, so any note ClientData left in a part that is kept means a
            // note that was not anchored in the standard way.
            if (part.Value.Descendants(ExcelVml + "ClientData").Any(e => (string?)e.Attribute("ObjectType") == "Note"))
                Fail("Árva vagy nem szabványosan kapcsolt VML-megjegyzés található a fájlban.");
        }
    }

    /// <summary>
    /// Accepts a drawing only if it holds nothing but comment notes, so removing it cannot lose
    /// other shapes. The root must be an unqualified "xml" element whose direct children are only
    /// shapes, shape types or the shape layout. Every v:shape at any depth needs exactly one
    /// x:ClientData of type Note. After that, every element must appear on a per-namespace
    /// allow-list and carry no active attributes.
    /// </summary>
    private static void ValidateNoteDrawing(XDocument document)
    {
        var shapes = document.Descendants(Vml + "shape").ToArray();

        if (document.Root?.Name != XName.Get("xml") || shapes.Length == 0 || document.Root.Elements().Any(e => e.Name != Vml + "shape" && e.Name != Vml + "shapetype" && e.Name != XName.Get("shapelayout", "urn:schemas-microsoft-com:office:office")))
            Fail("A megjegyzéssel közös VML-rajz ismeretlen tartalmú.");

        foreach (var shape in shapes)
        {
            var data = shape.Elements(ExcelVml + "ClientData").ToArray();

            if (data.Length != 1 || (string?)data[0].Attribute("ObjectType") != "Note")
                Fail(
                    "A megjegyzéssel közös VML-rajz más objektumot is tartalmaz; nem töröljük a rajzot.");
        }

        // Rejects image, script and OLE elements, link-like attributes, and any attribute in a
        // relationship namespace, so a removed drawing can hold no hidden references.
        if (document.Descendants().Any(e => e.Name.LocalName is "imagedata" or "script" or "OLEObject" || e.Attributes().Any(a => a.Name.LocalName is "href" or "src" or "relid" || Relationships.Any(p => a.Name.NamespaceName == p.TrimEnd('/')))))
            Fail("A megjegyzésrajz külső képet, programot vagy ismeretlen kapcsolatot tartalmaz.");

        foreach (var element in document.Descendants())
        {
            string local = element.Name.LocalName;

            string ns = element.Name.NamespaceName;

            bool safe = ns switch
            {
                "urn:schemas-microsoft-com:vml" => local is "shape" or "shapetype" or "stroke" or "shadow" or
                    "fill" or "path" or "textbox" or "handles" or "formulas" or "f" or "h",

                "urn:schemas-microsoft-com:office:office" => local is "shapelayout" or "idmap" or "lock",

                "urn:schemas-microsoft-com:office:excel" => local is "ClientData" or "TextHAlign" or "TextVAlign"
                    or "MoveWithCells" or "SizeWithCells" or "Anchor" or "Column" or "Locked" or "AutoFill"
                    or "AutoLine" or "Row" or "Visible" or "AutoScale" or "PrintObject",

                "" => local is "xml" or "div" or "span" or "font" or "br" or "b" or "i" or "p" or "u",
                _ => false,
            };

            // An allowed element passes only if no attribute is an event handler, meaning a name
            // of more than two characters that starts with "on", and no attribute value contains
            // "url(".
            if (safe && !element.Attributes().Any(a => !a.IsNamespaceDeclaration && (a.Name.LocalName.Length > 2 && a.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase) || a.Value.Contains("url(", StringComparison.OrdinalIgnoreCase))))
                continue;

            Fail("A megjegyzésrajz ismeretlen vagy aktív tartalmat tartalmaz.");
        }
    }

    /// <summary>
    /// Checks a comment or author part against a fixed element allow-list for its kind. For
    /// example, a presentation author list may contain only cmAuthorLst and cmAuthor, in a
    /// presentationml namespace. Attributes must be unqualified or in the xml: namespace.
    /// </summary>
    private static void ValidateComments(XDocument document, bool excel, bool authors)
    {
        string[] namespaces = excel ? Spreadsheet : Presentation;

        string root = excel ? "comments" : authors ? "cmAuthorLst" : "cmLst";

        if (document.Root is null || !namespaces.Contains(document.Root.Name.NamespaceName) || document.Root.Name.LocalName != root) Unsupported();

        HashSet<string> allowed = excel
            ? [
                "comments", "authors", "author", "commentList", "comment", "text", "t", "r", "rPr", "rFont",
                "charset", "family", "b", "i", "strike", "outline", "shadow", "condense", "extend", "color",
                "sz", "u", "vertAlign", "scheme", "rPh", "phoneticPr",
            ]
            : authors
                ? ["cmAuthorLst", "cmAuthor"]
                : ["cmLst", "cm", "pos", "text"];

        foreach (var element in document.Descendants())
        {
            if (!namespaces.Contains(element.Name.NamespaceName) || !allowed.Contains(element.Name.LocalName) || element.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name.NamespaceName.Length != 0 && a.Name.Namespace != XNamespace.Xml))
                Unsupported();
        }
    }

    /// <summary>
    /// Plain substring tests, so any content type that mentions comment, threaded, person or
    /// powerpoint.authors counts as sensitive.
    /// </summary>
    private static bool SensitiveType(string type) =>
        type.Contains("comment", StringComparison.OrdinalIgnoreCase) || type.Contains("threaded", StringComparison.OrdinalIgnoreCase) || type.Contains("person", StringComparison.OrdinalIgnoreCase) || type.Contains("powerpoint.authors", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exact comparison against either prefix. For example, "comments" matches
    /// ".../relationships/comments" but not ".../relationships/commentsExtra".
    /// </summary>
    private static bool IsType(string type, string suffix) =>
        Relationships.Any(prefix => type == prefix + suffix);

    /// <summary>
    /// Maps a rels part to the part it describes, for example "xl/worksheets/_rels/sheet1.xml.rels"
    /// to "xl/worksheets/sheet1.xml". The constants 7 and 5 are the lengths of "/_rels/" and
    /// ".rels". The package-root rels part maps to "", which is the base for resolving its targets.
    /// </summary>
    private static string Owner(string path)
    {
        if (path == "_rels/.rels")
            return "";

        int slash = path.LastIndexOf("/_rels/", StringComparison.Ordinal);

        if (slash < 0 || !path.EndsWith(".rels", StringComparison.Ordinal))
            Fail("Ismeretlen csomagkapcsolat-elhelyezés.");

        return path[..(slash + 1)] + path[(slash + 7)..^5];
    }

    /// <summary>
    /// The inverse of Owner. "xl/comments1.xml" gives "xl/_rels/comments1.xml.rels", and a name
    /// without a slash such as "a.xml" gives "_rels/a.xml.rels".
    /// </summary>
    private static string RelsPath(string part)
    {
        int slash = part.LastIndexOf('/');

        return (slash < 0 ? "" : part[..(slash + 1)]) + "_rels/" + part[(slash + 1)..] + ".rels";
    }

    /// <summary>
    /// Turns a relationship target into a package path relative to the owner's folder, or from the
    /// root when the target starts with "/". For example, owner "xl/worksheets/sheet1.xml" with
    /// target "../comments1.xml" gives "xl/comments1.xml".
    /// </summary>
    private static string Resolve(string owner, string target)
    {
        // Backslashes, colons, percent signs and question marks are rejected outright, so no
        // escaped or scheme-style target is ever decoded.
        if (target.Any(char.IsControl) ||
            target.IndexOfAny(['\\', ':', '%', '?']) >= 0)
            Fail("Kódolt vagy nem szabványos belső Office-kapcsolat.");

        // Drops any fragment after '#', keeping the part path only.
        target = target.Split('#')[0];

        int slash = owner.LastIndexOf('/');

        string directory = slash < 0 ? "" : owner[..(slash + 1)];

        var parts = new List<string>();

        foreach (string part in (target.StartsWith('/') ? target[1..] : directory + target).Split('/'))
        {
            switch (part)
            {
                // Empty and "." segments are skipped, so doubled slashes collapse.
                case "":
                case ".": break;
                default:
                    if (part == "..")
                    {
                        // A ".." with nothing left to pop would point outside the package.
                        if (parts.Count == 0)
                            Fail("A csomagon kívülre mutató kapcsolat.");

                        parts.RemoveAt(parts.Count - 1);
                    }
                    else
                    {
                        parts.Add(part);
                    }

                    break;
            }
        }

        return string.Join('/', parts);
    }

    /// <summary>
    /// DoesNotReturn tells nullable flow analysis that no code after a call runs. This is why
    /// values such as types.Root are used later without a further null check.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Fail(string message) => throw new Core.
        UserOperationException(message);

    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Unsupported() => Fail(
        "Csak a klasszikus Excel-/PowerPoint-megjegyzések támogatottak. Modern, szálas vagy ismeretlen szerkezetű megjegyzés nem tisztítható.");

    /// <summary>
    /// One relationship. Path is its rels part, and Owner is the source part ("" for the package
    /// root). Target is the resolved package path, or null for External. Element is the live XML
    /// node, which is detached to delete the relationship.
    /// </summary>
    private sealed record Relation(string Path, string Owner, string Id, string Type,
        string? Target, XElement Element);

    /// <summary>
    /// XDocument has no DescendantsAndSelf of its own. This returns the root and all its
    /// descendants, or nothing when there is no root.
    /// </summary>
    private static IEnumerable<XElement>
        DescendantsAndSelf(this XDocument document) =>
        document.Root?.DescendantsAndSelf() ??
        [];
}
