/*
 * Builds office inputs by hand and runs the office and privacy tools on them through Rentalor.Run.
 * The inputs are a two-page table PDF, Word and Excel packages zipped part by part, flat
 * OpenDocument files that LibreOffice converts, and plain text or HTML. Results are read back with
 * ZipFile for package parts and with PdfPig for page text. Each test takes a new folder from
 * Rentalor.Folder(), and the helpers write fixed names such as table.pdf, a.docx and a.xlsx into
 * it, so each test calls a given helper at most once per folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using UglyToad.PdfPig;

namespace Belsarel.Rentalor.Tests;

public class OfficeTests
{
    /// <summary>
    /// Namespace URIs: W and S for the WordprocessingML and SpreadsheetML main parts, R for
    /// relationship attributes and types inside parts, P for package relationship files.
    /// </summary>
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main", S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", P = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Core properties that name an author in both the creator and last-modified fields; the
    /// metadata test requires that name to be gone from docProps/core.xml.
    /// </summary>
    private const string Core = """<cp:coreProperties xmlns:cp="http://schemas.openxmlformats.org/package/2006/metadata/core-properties" xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:creator>Kovács Anna</dc:creator><cp:lastModifiedBy>Kovács Anna</cp:lastModifiedBy></cp:coreProperties>""";
    /// <summary>
    /// Two pages of table rows, header row first. All text is plain ASCII, so in TablePdf string
    /// lengths equal byte counts and the offsets stay exact. For example, page 1 row 3 column 3 is
    /// "450", which lands in Excel cell C3.
    /// </summary>
    private static readonly string[][][] Tables = [[["Termek", "Darab", "Ar"], ["Alma", "3", "120"], ["Szilva", "7", "450"]], [["Nev", "Varos"], ["Anna", "Pecs"], ["Bela", "Gyor"]]];

    [Fact]
    public void PdfToWordKeepsEveryPageAndLibreOfficeReadsTheResult()
    {
        string dir = Rentalor.Folder(), docx = Path.Combine(dir, "out.docx"), pdf = Path.Combine(dir, "back.pdf");
        Assert.Equal(0, Rentalor.Run(null, "office.pdf_word", docx, TablePdf(dir)).Code);
        // A page break in the document body keeps the two PDF pages apart.
        Assert.Contains("w:type=\"page\"", Part(docx, "word/document.xml"));
        // Converting back to PDF must again give two pages, with each table on its own page.
        var back = Rentalor.Run(null, "office.word_pdf", pdf, docx);
        Assert.Equal(0, back.Code);
        string[] pages = PdfText(pdf);
        Assert.Equal(2, pages.Length);
        Assert.Contains("Szilva", pages[0]);
        Assert.Contains("Gyor", pages[1]);
    }

    [Fact]
    public void PdfToExcelWritesOneSheetPerPageTable()
    {
        string dir = Rentalor.Folder(), xlsx = Path.Combine(dir, "out.xlsx");
        Assert.Equal(0, Rentalor.Run(null, "office.pdf_excel", xlsx, TablePdf(dir)).Code);
        // Page 2 gets its own sheet name, and sheet1 holds the first page's cells as inline
        // strings.
        Assert.Contains("name=\"2. oldal\"", Part(xlsx, "xl/workbook.xml"));
        Assert.Contains("<c r=\"C3\" t=\"inlineStr\"><is><t xml:space=\"preserve\">450</t>", Part(xlsx, "xl/worksheets/sheet1.xml"));
        Assert.Contains(">Gyor<", Part(xlsx, "xl/worksheets/sheet2.xml"));
        Assert.Equal(0, Rentalor.Run(null, "office.excel_pdf", Path.Combine(dir, "back.pdf"), xlsx).Code);
    }

    [Fact]
    public void TablePreviewGivesTheHashThatLetsAPlanWriteTheEditedRows()
    {
        string dir = Rentalor.Folder(), source = TablePdf(dir), xlsx = Path.Combine(dir, "out.xlsx");
        // pageIndex 1 with heightRatio 0.5 selects the top half of the second page; rows[2] is
        // then that page's third row.
        var preview = Rentalor.Run(null, "pdf-table-preview", source, """{"pageIndex":1,"leftRatio":0,"topRatio":0,"widthRatio":1,"heightRatio":0.5}""");
        Assert.Equal(0, preview.Code);
        using var json = JsonDocument.Parse(preview.Output);
        Assert.Equal("Bela Gyor", string.Join(' ', json.RootElement.GetProperty("rows")[2].EnumerateArray().Select(cell => cell.GetString())));
        // The preview's hash and two edited rows go into the plan, so the sheet must come from the
        // edits: Budapest appears and the PDF's Gyor does not.
        var run = Rentalor.Run(null, "office.pdf_excel", xlsx, source, "--options", Plan(json.RootElement.GetProperty("sourceSha256").GetString()!, ""","editedRows":[{"cells":["Nev","Varos"]},{"cells":["Anna","Budapest"]}]"""));
        Assert.Equal(0, run.Code);
        string sheet = Part(xlsx, "xl/worksheets/sheet1.xml");
        Assert.Contains(">Budapest<", sheet);
        Assert.DoesNotContain("Gyor", sheet);
    }

    [Theory]
    [InlineData("00", ""","editedRows":[{"cells":["a","b"]},{"cells":["c","d"]}]""", "megváltozott az előnézet óta")]
    [InlineData(null, "", "stúdióterv érvénytelen")]
    public void PdfToExcelPlanIsRefusedWhenStaleOrWithoutEditedRows(string? hash, string rows, string message)
    {
        string dir = Rentalor.Folder(), source = TablePdf(dir), xlsx = Path.Combine(dir, "out.xlsx");
        // When hash is null, the current SHA-256 of the source in upper-case hex is used, so the
        // plan is fresh and only its missing editedRows can cause the refusal; "00" cannot match a
        // 64-digit hash.
        hash ??= Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(source)));
        var run = Rentalor.Run(null, "office.pdf_excel", xlsx, source, "--options", Plan(hash, rows));
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        Assert.False(File.Exists(xlsx));
    }

    [Theory]
    [InlineData("office.word_pdf", "docx", "Szövegtest")]
    [InlineData("office.excel_pdf", "xlsx", "Alma")]
    [InlineData("office.powerpoint_pdf", "pptx", "Diacím")]
    [InlineData("office.opendocument_pdf", "odt", "Bekezdés")]
    [InlineData("office.rtf_pdf", "rtf", "Bekezdés")]
    [InlineData("office.text_pdf", "txt", "Árvíztűrő")]
    [InlineData("office.html_pdf", "html", "Címsor")]
    public void LibreOfficeConvertsEachFormatToPdf(string tool, string kind, string word)
    {
        string dir = Rentalor.Folder(), pdf = Path.Combine(dir, "out.pdf");
        // Each kind needs a source that contains a known word. pptx, odt and rtf are made by
        // LibreOffice from flat OpenDocument XML, and txt and html are written directly.
        string source = kind switch
        {
            "docx" => Docx(dir), "xlsx" => Xlsx(dir),
            "pptx" => Soffice(dir, "deck.fodp", "pptx", """<office:presentation><draw:page draw:name="d"><draw:frame svg:x="2cm" svg:y="2cm" svg:width="20cm" svg:height="3cm"><draw:text-box><text:p>Diacím</text:p></draw:text-box></draw:frame></draw:page></office:presentation>"""),
            "odt" or "rtf" => Soffice(dir, "doc.fodt", kind, "<office:text><text:p>Bekezdés</text:p></office:text>"),
            "txt" => Write(dir, "a.txt", "Árvíztűrő tükörfúrógép\n"),
            _ => Write(dir, "a.html", """<!DOCTYPE html><html><head><meta charset="utf-8"><title>T</title></head><body><h1 class="c">Címsor</h1><!-- Rejtett --><p style="color: red">Bekezdés</p></body></html>"""),
        };
        var run = Rentalor.Run(null, tool, pdf, source);
        Assert.True(run.Code == 0, run.Error);
        // All page texts are joined, so the word may fall on any page. The HTML comment "Rejtett"
        // must not be printed, and no other source contains it.
        string text = string.Concat(PdfText(pdf));
        Assert.Contains(word, text);
        Assert.DoesNotContain("Rejtett", text);
    }

    [Theory]
    [InlineData("office.html_pdf", "<script>alert(1)</script>", "script HTML-elem")]
    [InlineData("office.html_pdf", """<p>Kép <img src="https://example.com/a.png"></p>""", "img HTML-elem")]
    [InlineData("office.html_pdf", """<p onclick="steal()">katt</p>""", "onclick HTML-attribútum")]
    [InlineData("office.excel_pdf", "macro", "Makrót")]
    [InlineData("office.word_pdf", "link", "külső hivatkozás")]
    [InlineData("office.excel_pdf", "formula", "képletet")]
    [InlineData("office.excel_pdf", "formula-plan", "létező munkalapot")]
    [InlineData("office.word_pdf", "xls", "nem ehhez a fájltípushoz")]
    public void OfficeInputsWithActiveOrOutsideContentAreRefused(string tool, string kind, string message)
    {
        string dir = Rentalor.Folder(), pdf = Path.Combine(dir, "out.pdf");
        // Builds the source for each case. HTML snippets go into a page body, "macro" adds a
        // vbaProject.bin part, and "link" adds an external hyperlink relationship as rId9. "xls"
        // is 600 characters of text under an .xls name, and the formula cases get a workbook whose
        // B1 holds a formula.
        string source = tool == "office.html_pdf" ? Write(dir, "a.html", $"<!DOCTYPE html><html><body><p>Szöveg</p>{kind}</body></html>")
            : kind == "macro" ? Xlsx(dir, extra: ("xl/vbaProject.bin", "x"))
            : kind == "link" ? Docx(dir, $"""<Relationship Id="rId9" Type="{R}/hyperlink" Target="https://example.com" TargetMode="External"/>""")
            : kind == "xls" ? Write(dir, "a.xls", new string('x', 600))
            : Xlsx(dir, formula: true);
        // Only "formula-plan" adds options: a plan that selects worksheet index 1 in a workbook
        // with a single sheet. For other cases the spread of an empty collection adds nothing.
        var run = Rentalor.Run(null, [tool, pdf, source, .. kind == "formula-plan" ? new[] { "--options", """{"excelStudioPlan":{"selectedWorksheetIndexes":[1]}}""" } : []]);
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        Assert.False(File.Exists(pdf));
    }

    [Theory]
    [InlineData("docx")]
    [InlineData("xlsx")]
    public void MetadataRemovalLeavesNoAuthor(string kind)
    {
        string dir = Rentalor.Folder(), output = Path.Combine(dir, "out." + kind);
        Assert.Equal(0, Rentalor.Run(null, "privacy.office_metadata", output, kind == "docx" ? Docx(dir) : Xlsx(dir)).Code);
        // The author name must be gone from the core properties, while the body text stays.
        Assert.DoesNotContain("Kovács", Part(output, "docProps/core.xml"));
        Assert.Contains(kind == "docx" ? "Szövegtest" : "Alma", Part(output, kind == "docx" ? "word/document.xml" : "xl/worksheets/sheet1.xml"));
    }

    [Theory]
    [InlineData("docx")]
    [InlineData("xlsx")]
    public void CommentRemovalLeavesNoCommentsOrTheirMarkers(string kind)
    {
        string dir = Rentalor.Folder(), output = Path.Combine(dir, "out." + kind);
        Assert.Equal(0, Rentalor.Run(null, "privacy.office_comments", output, kind == "docx" ? Docx(dir) : Xlsx(dir)).Code);
        using var zip = ZipFile.OpenRead(output);
        // No part may have "comment" in its name or be a VML drawing.
        Assert.DoesNotContain(zip.Entries, entry => entry.FullName.Contains("comment") || entry.FullName.EndsWith(".vml"));
        string all = string.Concat(zip.Entries.Select(entry => new StreamReader(entry.Open()).ReadToEnd()));
        // The case-insensitive search covers every part, including content-type overrides,
        // relationship entries, commentRangeStart markers and the sheet's legacyDrawing link. All
        // of these must go, not only the comment parts.
        foreach (string left in new[] { "Titkos megjegyzés", "comment", "legacyDrawing" }) Assert.DoesNotContain(left, all, StringComparison.OrdinalIgnoreCase);
        Assert.Contains(kind == "docx" ? "Szövegtest" : "Alma", all);
    }

    [Fact]
    public void ThreadedWordCommentsAreRefusedNotHalfRemoved()
    {
        string dir = Rentalor.Folder(), output = Path.Combine(dir, "out.docx");
        // An extra commentsExtended part makes the tool refuse the whole job, and no output file
        // may be written.
        var run = Rentalor.Run(null, "privacy.office_comments", output, Docx(dir, extra: ("word/commentsExtended.xml", "<w15:commentsEx xmlns:w15=\"http://schemas.microsoft.com/office/word/2012/wordml\"/>")));
        Assert.Equal(1, run.Code);
        Assert.Contains("modern, szálas", run.Error);
        Assert.False(File.Exists(output));
    }

    /// <summary>
    /// In the $$$ raw string, double braces stay literal JSON and triple braces insert values. rows
    /// is appended right after tableSelection inside the plan, so it must be empty or begin with a
    /// comma. The selection matches the one the preview test requests.
    /// </summary>
    private static string Plan(string hash, string rows) =>
        $$$"""{"excelStudioPlan":{"mode":"PdfTable","sourceSha256":"{{{hash}}}","tableSelection":{"pageIndex":1,"leftRatio":0,"topRatio":0,"widthRatio":1,"heightRatio":0.5}{{{rows}}}}}""";

    // A two-page PDF with a table on each page, written by hand with the standard Helvetica font.
    private static string TablePdf(string dir)
    {
        // Object 1 is the font. Each page adds a content stream and a page object, and then come
        // the page tree and the catalog. With two pages, the contents are objects 2 and 4, the
        // pages 3 and 5, the page tree 6 and the catalog 7.
        List<string> objects = ["<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"];
        foreach (var page in Tables)
        {
            // r and c count from zero; cells sit 150 points apart across and 20 points down from
            // 720, so row 2 column 2 starts at (372, 680).
            string content = string.Join("\n", page.SelectMany((row, r) => row.Select((cell, c) => $"BT /F1 11 Tf {72 + 150 * c} {720 - 20 * r} Td ({cell}) Tj ET")));
            // /Length is the character count, which equals the byte count because the text is
            // ASCII.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            // The parent is the page tree, object 2 + 2 × 2 = 6. At this point objects.Count is
            // the number of the content stream just added.
            objects.Add($"<< /Type /Page /Parent {2 + 2 * Tables.Length} 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 1 0 R >> >> /Contents {objects.Count} 0 R >>");
        }
        // The page objects are 3 + 2i, that is 3 and 5.
        objects.Add($"<< /Type /Pages /Kids [{string.Join(" ", Tables.Select((_, i) => $"{3 + 2 * i} 0 R"))}] /Count {Tables.Length} >>");
        // Before the catalog is added, objects.Count is the page tree's object number.
        objects.Add($"<< /Type /Catalog /Pages {objects.Count} 0 R >>");
        StringBuilder pdf = new("%PDF-1.4\n");
        List<int> offsets = [];
        // Each object's start offset is recorded before the object is written, because the
        // cross-reference table lists these offsets.
        for (int i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        int xref = pdf.Length;
        // The cross-reference table lists the free object 0 and then one 20-byte entry with a
        // ten-digit offset for each object; Size counts object 0 as well.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n").AppendJoin("", offsets.Select(offset => $"{offset:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root {objects.Count} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Write(dir, "table.pdf", pdf.ToString());
    }

    // A Word document with author data and one comment anchored on its text.
    private static string Docx(string dir, string relationship = "", (string Name, string Text)? extra = null) => Package(Path.Combine(dir, "a.docx"), extra,
        ("[Content_Types].xml", Types(("word/document.xml", "wordprocessingml.document.main"), ("word/comments.xml", "wordprocessingml.comments"))),
        ("_rels/.rels", Rels(("officeDocument", "word/document.xml"))),
        ("docProps/core.xml", Core),
        ("word/document.xml", $"""<w:document xmlns:w="{W}"><w:body><w:p><w:commentRangeStart w:id="0"/><w:r><w:t>Szövegtest</w:t></w:r><w:commentRangeEnd w:id="0"/><w:r><w:commentReference w:id="0"/></w:r></w:p></w:body></w:document>"""),
        ("word/_rels/document.xml.rels", Rels(("comments", "comments.xml")).Replace("</Relationships>", relationship + "</Relationships>")),
        ("word/comments.xml", $"""<w:comments xmlns:w="{W}"><w:comment w:id="0" w:author="Kovács Anna"><w:p><w:r><w:t>Titkos megjegyzés</w:t></w:r></w:p></w:comment></w:comments>"""));

    // A workbook with author data and a classic note (comment part plus its VML drawing).
    private static string Xlsx(string dir, bool formula = false, (string Name, string Text)? extra = null) => Package(Path.Combine(dir, "a.xlsx"), extra,
        ("[Content_Types].xml", Types(("xl/workbook.xml", "spreadsheetml.sheet.main"), ("xl/worksheets/sheet1.xml", "spreadsheetml.worksheet"), ("xl/comments1.xml", "spreadsheetml.comments"))),
        ("_rels/.rels", Rels(("officeDocument", "xl/workbook.xml"))),
        ("docProps/core.xml", Core),
        ("xl/workbook.xml", $"""<workbook xmlns="{S}" xmlns:r="{R}"><sheets><sheet name="Lap1" sheetId="1" r:id="rId1"/></sheets></workbook>"""),
        ("xl/_rels/workbook.xml.rels", Rels(("worksheet", "worksheets/sheet1.xml"))),
        ("xl/worksheets/sheet1.xml", $"""<worksheet xmlns="{S}" xmlns:r="{R}"><sheetData><row r="1"><c r="A1" t="inlineStr"><is><t>Alma</t></is></c><c r="B1">{(formula ? "<f>3*4</f>" : "")}<v>12</v></c></row></sheetData><legacyDrawing r:id="rId2"/></worksheet>"""),
        ("xl/worksheets/_rels/sheet1.xml.rels", Rels(("comments", "../comments1.xml"), ("vmlDrawing", "../drawings/vmlDrawing1.vml"))),
        ("xl/comments1.xml", $"""<comments xmlns="{S}"><authors><author>Kovács Anna</author></authors><commentList><comment ref="A1" authorId="0"><text><r><t>Titkos megjegyzés</t></r></text></comment></commentList></comments>"""),
        ("xl/drawings/vmlDrawing1.vml", """<xml xmlns:v="urn:schemas-microsoft-com:vml" xmlns:x="urn:schemas-microsoft-com:office:excel"><v:shape id="s1" style="visibility:hidden"><v:fill color2="#ffffe1"/><x:ClientData ObjectType="Note"><x:Row>0</x:Row><x:Column>0</x:Column></x:ClientData></v:shape></xml>"""));

    /// <summary>
    /// Every package gets defaults for .rels, .xml and .vml and an override for core.xml. Each pair
    /// adds one more override under the officedocument content-type prefix, for example
    /// xl/workbook.xml with spreadsheetml.sheet.main.
    /// </summary>
    private static string Types(params (string Part, string Type)[] overrides) =>
        """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/>"""
        + """<Default Extension="vml" ContentType="application/vnd.openxmlformats-officedocument.vmlDrawing"/><Override PartName="/docProps/core.xml" ContentType="application/vnd.openxmlformats-package.core-properties+xml"/>"""
        + string.Concat(overrides.Select(o => $"""<Override PartName="/{o.Part}" ContentType="application/vnd.openxmlformats-officedocument.{o.Type}+xml"/>""")) + "</Types>";

    /// <summary>
    /// Ids follow argument order from rId1, and the hand-written parts rely on this: the sheet's
    /// legacyDrawing points at rId2, the second relation (vmlDrawing), and the workbook's sheet
    /// points at rId1.
    /// </summary>
    private static string Rels(params (string Type, string Target)[] relations) =>
        $"""<Relationships xmlns="{P}">""" + string.Concat(relations.Select((r, i) => $"""<Relationship Id="rId{i + 1}" Type="{R}/{r.Type}" Target="{r.Target}"/>""")) + "</Relationships>";

    private static string Package(string path, (string Name, string Text)? extra, params (string Name, string Text)[] parts)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // extra, when given, is written after the fixed parts.
        foreach (var (name, text) in extra is { } more ? [.. parts, more] : parts)
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(text);
        return path;
    }

    // Writes a flat OpenDocument file and has LibreOffice convert it to the wanted format.
    private static string Soffice(string dir, string name, string format, string body)
    {
        // The extension picks the OpenDocument mimetype kind; any extension other than .fodt or
        // .fods is treated as a presentation.
        string kind = Path.GetExtension(name) switch { ".fodt" => "text", ".fods" => "spreadsheet", _ => "presentation" };
        Write(dir, name, $"""<?xml version="1.0" encoding="UTF-8"?><office:document xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0" xmlns:draw="urn:oasis:names:tc:opendocument:xmlns:drawing:1.0" xmlns:svg="urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0" office:version="1.2" office:mimetype="application/vnd.oasis.opendocument.{kind}"><office:body>{body}</office:body></office:document>""");
        var info = new ProcessStartInfo("soffice") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // A profile folder inside the test folder gives each conversion its own LibreOffice user
        // installation; the input name is relative to the working directory.
        foreach (string arg in new[] { $"-env:UserInstallation=file://{dir}/profile", "--headless", "--convert-to", format, name }) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The returned path is the source name with the target extension, so doc.fodt becomes
        // doc.rtf.
        return Path.Combine(dir, Path.ChangeExtension(name, format));
    }

    private static string Write(string dir, string name, string text)
    {
        // Written as UTF-8 without a byte order mark, so accented text keeps its bytes and the
        // ASCII PDF stays byte-exact.
        File.WriteAllText(Path.Combine(dir, name), text, new UTF8Encoding(false));
        return Path.Combine(dir, name);
    }

    private static string Part(string package, string name)
    {
        using var zip = ZipFile.OpenRead(package);
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    private static string[] PdfText(string path)
    {
        using var document = PdfDocument.Open(path);
        // One text string per page, in page order, so tests can check which page holds a word.
        return document.GetPages().Select(page => page.Text).ToArray();
    }
}
