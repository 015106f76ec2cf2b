/*
 * Drives rentalor's PDFium verbs (inspect, render, compare, compose, content edits and OCR merge)
 * on tiny PDFs whose bytes Make assembles directly. Json runs a verb, fails the test on a nonzero
 * exit and parses the printed JSON. The content references it returns are passed back unchanged
 * into edit requests. Plan binds sources by SHA-256, so changing a file after hashing is expected
 * to be refused. Refusals must exit 1, print a message and leave no output.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Rendering;
using PdfSharp.Drawing;
using SkiaSharp;
using Pig = UglyToad.PdfPig.PdfDocument;

namespace Belsarel.Rentalor.Tests;

/// <summary>The PDFium jobs (022) through rentalor, on PDFs written here by hand with Helvetica text.</summary>
public class RenderingTests
{
    /// <summary>
    /// One Letter page per argument, one text object per "|"-separated line, 60 points apart; a line starting with "!"
    /// is drawn invisible (render mode 3), one starting with "#" behind a clip that cuts it.
    /// </summary>
    private static string Make(string folder, string name, params string[] pages)
    {
        // Object 1 is the catalog, object 2 the page tree (filled in once every page exists) and
        // object 3 the shared font. Each page then adds its content stream, followed by its page
        // object.
        var objects = new List<string> { "<</Type/Catalog/Pages 2 0 R>>", "", "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>" };
        var kids = new List<string>();
        foreach (var page in pages)
        {
            // Each line sits 60 points lower than the previous one, with baselines at y 700, 640
            // and 580. 3 Tr draws text invisibly. The # case clips to a 40 × 40 square at x 72
            // whose bottom is 10 points under the baseline. q and Q confine either effect to that
            // one line.
            var content = string.Concat(page.Split('|').Select((line, index) => line[0] switch
            {
                '!' => $"q BT 3 Tr /F1 24 Tf 72 {700 - 60 * index} Td ({line[1..]}) Tj ET Q\n",
                '#' => $"q 72 {690 - 60 * index} 40 40 re W n BT /F1 24 Tf 72 {700 - 60 * index} Td ({line[1..]}) Tj ET Q\n",
                _ => $"BT /F1 24 Tf 72 {700 - 60 * index} Td ({line}) Tj ET\n",
            }));
            // Length counts characters, which equal bytes because the file is written in Latin-1.
            objects.Add($"<</Length {content.Length}>>stream\n{content}endstream");
            // objects.Count is now the stream's 1-based number, so Contents points at it. After
            // this line, Count is the page object's number, which goes into kids. For pages A1 and
            // A2 the streams are objects 4 and 6 and the pages are 5 and 7.
            objects.Add($"<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Resources<</Font<</F1 3 0 R>>>>/Contents {objects.Count} 0 R>>");
            kids.Add($"{objects.Count} 0 R");
        }
        // Replaces the placeholder now that the kids and their count are known.
        objects[1] = $"<</Type/Pages/Kids[{string.Join(" ", kids)}]/Count {kids.Count}>>";
        var pdf = new StringBuilder("%PDF-1.4\n");
        // Records where each object starts before appending it. In Latin-1, character positions
        // and byte positions are the same.
        var offsets = objects.Select((body, index) => { int at = pdf.Length; pdf.Append($"{index + 1} 0 obj\n{body}\nendobj\n"); return at; }).ToList();
        int xref = pdf.Length;
        // Entry 0 is the head of the free list. Every entry is exactly 20 bytes with a ten-digit
        // offset. Size is the object count plus one, e.g. 8 for two pages.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(at => $"{at:D10} 00000 n \n")))
            .Append($"trailer\n<</Size {objects.Count + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, pdf.ToString(), Encoding.Latin1);
        return path;
    }

    private static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private static string[] Text(string path) => Pig.Open(path).GetPages().Select(page => page.Text).ToArray();

    /// <summary>
    /// Fails the test with rentalor's stderr on a nonzero exit before parsing stdout.
    /// </summary>
    private static JsonNode Json(params string[] args)
    {
        var run = Rentalor.Run(null, args);
        Assert.True(run.Code == 0, run.Error);
        return JsonNode.Parse(run.Output)!;
    }

    /// <summary>
    /// The same plan shape as in the PDFsharp tests: hashes in source order, with extra placed
    /// inside studioPlan after the pages.
    /// </summary>
    private static string Plan(string[] sources, string pages, string extra = "") =>
        $$$"""{"studioPlan":{"sourceSha256s":[{{{string.Join(",", sources.Select(source => $"\"{Sha(source)}\""))}}}],"pages":[{{{pages}}}]{{{extra}}}}}""";

    [Fact]
    public void InspectGivesPageSizesAndOnePageRendersTurned()
    {
        var dir = Rentalor.Folder();
        var source = Make(dir, "a.pdf", "A1", "A2");
        Assert.Equal("""[{"width":612,"height":792},{"width":612,"height":792}]""", Json("pdf-inspect", source).ToJsonString());
        var png = Path.Combine(dir, "p.png");
        // Arguments: page index 1 (the second page), size 512, a 90-degree turn, and the PNG path.
        // Index 2 on this two-page file is refused in the limits test.
        Json("pdf-render-page", source, "1", "512", "90", png);
        using var bitmap = SKBitmap.Decode(png);
        // 512 points over 792 gives 46 DPI: 391 × 506 upright, turned a quarter.
        Assert.Equal((506, 391), (bitmap.Width, bitmap.Height));
    }

    [Fact]
    public void RenderWritesOnePngPerPage()
    {
        var dir = Rentalor.Folder();
        var output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        // At 72 DPI there is one pixel per point, so a Letter page renders at 612 × 792.
        // outputCount must equal the page count.
        Assert.Equal(2, (int)Json("pdf-render", Make(dir, "a.pdf", "A1", "A2"), output, """{"dpi":72}""")["outputCount"]!);
        Assert.Equal(["oldal_0001.png", "oldal_0002.png"], Directory.GetFiles(output).Select(Path.GetFileName).Order().ToArray());
        using var page = SKBitmap.Decode(Path.Combine(output, "oldal_0001.png"));
        Assert.Equal((612, 792), (page.Width, page.Height));
        // A red channel under 100 somewhere shows that dark text pixels were drawn.
        Assert.Contains(page.Pixels, pixel => pixel.Red < 100);
    }

    [Fact]
    public void CompareMarksTheChangedPage()
    {
        var dir = Rentalor.Folder();
        var output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        // Only page 2 differs (A2 against X2). The folder is expected to get one image for that
        // page plus a JSON and a text report.
        var run = Rentalor.Run(null, "pdf.compare", output, Make(dir, "a.pdf", "A1", "A2", "A3"), Make(dir, "b.pdf", "A1", "X2", "A3"));
        Assert.True(run.Code == 0, run.Error);
        Assert.Equal(["elteres_0002.png", "osszehasonlitas.json", "osszehasonlitas.txt"], Directory.GetFiles(output).Select(Path.GetFileName).Order().ToArray());
        // DifferentPages holds one-based page numbers.
        Assert.Equal("[2]", JsonNode.Parse(File.ReadAllText(Path.Combine(output, "osszehasonlitas.json")))!["DifferentPages"]!.ToJsonString());
    }

    [Fact]
    public void ComposeFollowsThePlanOverTwoSources()
    {
        var dir = Rentalor.Folder();
        string first = Make(dir, "a.pdf", "A1", "A2", "A3"), second = Make(dir, "b.pdf", "B1", "B2"), output = Path.Combine(dir, "out.pdf");
        // Takes B1, then A2 turned 90 degrees, then A1. Inspect then reports the turned page as
        // 792 × 612.
        var plan = Plan([first, second], """{"sourceIndex":1,"pageIndex":0},{"sourceIndex":0,"pageIndex":1,"rotationDegrees":90},{"sourceIndex":0,"pageIndex":0}""");
        var run = Rentalor.Run(null, "pdf.compose", output, first, second, "--options", plan);
        Assert.True(run.Code == 0, run.Error);
        Assert.Equal(["B1", "A2", "A1"], Text(output));
        Assert.Equal("""[{"width":612,"height":792},{"width":792,"height":612},{"width":612,"height":792}]""", Json("pdf-inspect", output).ToJsonString());
    }

    [Fact]
    public void MergeAndSplitWithAStudioPlanReachThePdfiumEngine()
    {
        var dir = Rentalor.Folder();
        string first = Make(dir, "a.pdf", "A1", "A2", "A3"), second = Make(dir, "b.pdf", "B1", "B2"), merged = Path.Combine(dir, "out.pdf");
        // With a studio plan, merge is expected to output only the planned pages (B2, then A1)
        // instead of both sources whole.
        var run = Rentalor.Run(null, "pdf.merge", merged, first, second, "--options", Plan([first, second], """{"sourceIndex":1,"pageIndex":1},{"sourceIndex":0,"pageIndex":0}"""));
        Assert.True(run.Code == 0, run.Error);
        Assert.Equal(["B2", "A1"], Text(merged));
        var parts = Directory.CreateDirectory(Path.Combine(dir, "parts")).FullName;
        // Adds splitMode as the first key of the options by rewriting the opening of the plan
        // JSON.
        run = Rentalor.Run(null, "pdf.split", parts, first, "--options",
            Plan([first], """{"sourceIndex":0,"pageIndex":2},{"sourceIndex":0,"pageIndex":0,"rotationDegrees":270}""").Replace("{\"studioPlan\"", "{\"splitMode\":\"EveryPage\",\"studioPlan\""));
        Assert.True(run.Code == 0, run.Error);
        // There is one file per planned page, each checked by its text and by PdfPig's reading of
        // the page rotation.
        Assert.Equal(["oldal_0001.pdf:A3@0", "oldal_0002.pdf:A1@270"], Directory.GetFiles(parts).Order()
            .Select(file => $"{Path.GetFileName(file)}:{Text(file)[0]}@{Pig.Open(file).GetPage(1).Rotation.Value}").ToArray());
    }

    [Fact]
    public void EditDeletesMovesAndReplacesInspectedText()
    {
        var dir = Rentalor.Folder();
        // Three text objects, one per line. The test takes inspect's list in content-stream order.
        string source = Make(dir, "a.pdf", "Delete me|Move me|Hello world"), output = Path.Combine(dir, "out.pdf");
        var page = Json("pdf-content-inspect", source, "0");
        var objects = page["objects"]!.AsArray();
        // References are copied verbatim from inspect. The edits delete the first object, move the
        // second by 100 and 50 points, and replace the third one's text.
        var edits = $$"""
            [{"reference":{{objects[0]!["reference"]!.ToJsonString()}},"delete":true},
             {"reference":{{objects[1]!["reference"]!.ToJsonString()}},"moveXPoints":100,"moveYPoints":50},
             {"reference":{{objects[2]!["reference"]!.ToJsonString()}},"replacementText":"world Hello"}]
            """;
        var hash = Sha(source);
        // The plan ties the content edits to the source hash twice: inside contentEdits and in the
        // logical source lists.
        var plan = Plan([source], """{"sourceIndex":0,"pageIndex":0}""",
            $$""","contentEdits":[{"sourceIndex":0,"sourceSha256":"{{hash}}","edits":{{edits}}}],"logicalSourceIndices":[0],"logicalSourceSha256s":["{{hash}}"]""");
        var run = Rentalor.Run(null, "pdf.edit", output, source, "--options", plan);
        Assert.True(run.Code == 0, run.Error);
        var after = Json("pdf-content-inspect", output, "0")["objects"]!.AsArray();
        Assert.Equal(["Move me", "world Hello"], after.Select(item => (string)item!["text"]!).ToArray());
        // Position changes are measured against the moved object's inspected position and compared
        // to one decimal place.
        Assert.Equal(100, (double)after[0]!["left"]! - (double)objects[1]!["left"]!, 1);
        Assert.Equal(50, (double)after[0]!["top"]! - (double)objects[1]!["top"]!, 1);
    }

    [Fact]
    public void OcrLayerMakesAnImagePdfSearchable()
    {
        var dir = Rentalor.Folder();
        var pages = Directory.CreateDirectory(Path.Combine(dir, "pages")).FullName;
        // Renders real text at 150 DPI to get page images to scan.
        Json("pdf-render", Make(dir, "text.pdf", "Scanned invoice 2024", "Second receipt page"), pages, """{"dpi":150}""");
        string[] pngs = [Path.Combine(pages, "oldal_0001.png"), Path.Combine(pages, "oldal_0002.png")];
        string scan = Path.Combine(dir, "scan.pdf"), output = Path.Combine(dir, "out.pdf"), list = Path.Combine(dir, "pages.txt");
        // Builds an image-only PDF by stretching each PNG over a full Letter page, so PdfPig finds
        // no text in it.
        using (var document = new PdfSharp.Pdf.PdfDocument())
        {
            foreach (var png in pngs)
            {
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(612); page.Height = XUnit.FromPoint(792);
                using (var graphics = XGraphics.FromPdfPage(page)) using (var image = XImage.FromFile(png)) graphics.DrawImage(image, 0, 0, 612, 792);
            }
            document.Save(scan);
        }
        File.WriteAllLines(list, pngs);
        // Tesseract reads the list file (one image path per line) and writes a text-layer PDF
        // named from the ocr base, which gives ocr.pdf.
        using (var tesseract = Process.Start("tesseract", [list, Path.Combine(dir, "ocr"), "-l", "eng", "pdf"])) tesseract.WaitForExit();
        Assert.Equal(["", ""], Text(scan));
        // Merges the OCR text layer into the image-only scan, producing a searchable copy.
        Json("pdf-ocr-merge", scan, Path.Combine(dir, "ocr.pdf"), output);
        var text = Text(output);
        Assert.Contains("invoice", text[0]);
        Assert.Contains("receipt", text[1]);
    }

    [Theory]
    [InlineData(0, "", """{"moveXPoints":2000}""", "kilógna az oldalról")]
    [InlineData(1, "", """{"moveYPoints":5}""", "rejtett rétegként")]
    [InlineData(2, "", """{"replacementText":"Clip"}""", "vágómaszkkal")]
    [InlineData(0, "stale", """{"delete":true}""", "már nem egyezik")]
    [InlineData(0, "negative", """{"delete":true}""", "már nem egyezik")]
    [InlineData(0, "hash", """{"delete":true}""", "megváltozott a kijelölés óta")]
    public void EditsTheObjectDoesNotAllowAreRefused(int target, string change, string edit, string message)
    {
        // Cases: a 2000-point move off the page, a move of the invisible object, a text
        // replacement in the clipped one, a fingerprint changed to 00, a negative object index,
        // and a wrong source hash.
        var dir = Rentalor.Folder();
        // Object 0 is Plain, 1 the invisible line and 2 the clipped one.
        string source = Make(dir, "a.pdf", "Plain|!Hidden|#Clipped"), output = Path.Combine(dir, "out.pdf");
        var page = Json("pdf-content-inspect", source, "0");
        var reference = page["objects"]![target]!["reference"]!;
        if (change == "stale") reference["fingerprint"] = "00";
        if (change == "negative") reference["objectIndex"] = -1;
        var body = JsonNode.Parse(edit)!;
        // DeepClone is needed because a JsonNode that already has a parent cannot be attached to a
        // second one.
        body["reference"] = reference.DeepClone();
        // The edit request goes straight to pdf-content-apply without a studio plan around it.
        var plan = new JsonObject { ["sourceIndex"] = 0, ["sourceSha256"] = change == "hash" ? "00" : (string)page["sourceSha256"]!, ["edits"] = new JsonArray(body) };
        var run = Rentalor.Run(null, "pdf-content-apply", source, output, plan.ToJsonString());
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void ReplacementNeedsGlyphsOfTheEmbeddedSubsetFont()
    {
        var dir = Rentalor.Folder();
        string stamped = Path.Combine(dir, "stamped.pdf"), output = Path.Combine(dir, "out.pdf");
        Assert.Equal(0, Rentalor.Run(null, "pdf.watermark", stamped, Make(dir, "a.pdf", "A1"), "--options", """{"watermarkText":"BIZALMAS"}""").Code);
        var page = Json("pdf-content-inspect", stamped, "0");
        var stamp = page["objects"]!.AsArray().Single(item => (string)item!["text"]! == "BIZALMAS")!;
        // Returns stderr, which stays empty when the replacement succeeds.
        string Apply(string text) => Rentalor.Run(null, "pdf-content-apply", stamped, output, $$"""
            {"sourceIndex":0,"sourceSha256":"{{page["sourceSha256"]}}","edits":[{"reference":{{stamp["reference"]!.ToJsonString()}},"replacementText":"{{text}}"}]}
            """).Error;
        // The subset holds only the letters of BIZALMAS: a text made of them is kept, any other letter would draw nothing.
        Assert.Contains("nem tartalmazza", Apply("TITKOS"));
        Assert.Equal("", Apply("SZABAL"));
        Assert.Contains(Json("pdf-content-inspect", output, "0")["objects"]!.AsArray(), item => (string)item!["text"]! == "SZABAL");
    }

    [Theory]
    [InlineData("pdf.compose", "changed", """{"sourceIndex":0,"pageIndex":0}""", "", "megváltozott a betöltés óta")]
    [InlineData("pdf.compose", "", """{"sourceIndex":0,"pageIndex":3}""", "", "nem létező oldalra")]
    [InlineData("pdf.compose", "", """{"sourceIndex":0,"pageIndex":0,"crop":{"left":1,"top":1,"right":1,"bottom":1}}""", "", "gyors PDF-oldalmotor")]
    [InlineData("pdf.edit", "", """{"sourceIndex":0,"pageIndex":0}""", ""","contentEdits":[{"sourceIndex":0,"sourceSha256":"00","edits":[]}],"logicalSourceSha256s":["00"]""", "logikai PDF-forrásai")]
    public void PlansThatDoNotMatchTheSourcesAreRefused(string tool, string change, string pages, string extra, string message)
    {
        // Cases: a newline appended to the source after hashing, a page index 3 that does not
        // exist, a crop that compose refuses, and an edit whose logical hashes do not match the
        // source.
        var dir = Rentalor.Folder();
        string source = Make(dir, "a.pdf", "A1", "A2", "A3"), output = Path.Combine(dir, "out.pdf");
        var plan = Plan([source], pages, extra);
        // One extra byte after the plan was built is enough to change the hash.
        if (change == "changed") File.AppendAllText(source, "\n");
        var run = Rentalor.Run(null, tool, output, source, "--options", plan);
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        Assert.False(File.Exists(output));
    }

    [Theory]
    [InlineData("pdf-render-page {0} 0 50 0 {1}/p.png", "előnézet beállítása érvénytelen")]
    [InlineData("pdf-render-page {0} 2 512 0 {1}/p.png", "nem nyitható meg előnézethez")]
    [InlineData("pdf-render {0} {1} {{\"dpi\":301}}", "36–300 DPI")]
    [InlineData("pdf-ocr-merge {3} {0} {1}/o.pdf", "nem kizárólag képet és rejtett szöveget")]
    [InlineData("pdf.compare {1} {0} {2}", "1–100 oldal")]
    public void PageAndSizeLimitsAreKept(string command, string message)
    {
        var dir = Rentalor.Folder();
        // {0} is the two-page source, {1} the output folder, {2} a 101-page file, and {3} a
        // two-page file of invisible text only.
        string source = Make(dir, "a.pdf", "A1", "A2"), many = Make(dir, "many.pdf", Enumerable.Repeat("P", 101).ToArray()), hidden = Make(dir, "hidden.pdf", "!A1", "!A2");
        var output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        // The command is split on spaces, so none of the paths may contain one. The doubled braces
        // in the dpi case become single braces after formatting. Cases: preview size 50, page
        // index 2 of two pages, 301 DPI, the invisible-text file given as the scan, and a compare
        // whose second input has 101 pages.
        var run = Rentalor.Run(null, string.Format(command, source, output, many, hidden).Split(' '));
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        // No refused call may leave anything in the output folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(output));
    }
}
