/*
 * Exercises rentalor's PDF page tools on small PDFs written here with PDFsharp, then reads the
 * results back with PDFsharp and PdfPig. Make builds a source and can alter it through a callback
 * before saving. Tool turns a tool id, output, options and inputs into a rentalor command line.
 * Describe and Text reduce a result to one comparable string or array. Studio plans bind each
 * source by its SHA-256, so Plan hashes the files as they are when it is called. Refusal tests
 * expect exit code 1, a message on stderr and no output left behind.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Pig = UglyToad.PdfPig.PdfDocument;

namespace Belsarel.Rentalor.Tests;

/// <summary>The PDF jobs (020, 007) through rentalor, on PDFs made here: page N of a source is 290 + 10·N points wide.</summary>
public class PdfTests
{
    /// <summary>
    /// Each page is 10 points wider than the last (300, 310 and 320 for three pages), so widths in
    /// Describe show which source page ended up where. With raw, compression is off and each page
    /// gets 3000 lines, giving a large content stream that the compression tests can shrink. The
    /// change callback runs just before saving and adds passwords, catalog entries, annotations or
    /// images.
    /// </summary>
    private static string Make(string folder, string name, int pages = 3, bool raw = false, Action<PdfDocument>? change = null)
    {
        var path = Path.Combine(folder, name);
        using var document = new PdfDocument();
        document.Options.CompressContentStreams = !raw;
        for (var index = 0; index < pages; index++)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(300 + 10 * index); page.Height = XUnit.FromPoint(400);
            using var graphics = XGraphics.FromPdfPage(page);
            // The 0.1-point step keeps the lines from lying on top of one another.
            for (var line = 0; line < (raw ? 3000 : 1); line++) graphics.DrawLine(XPens.Black, 10, 10 + line * 0.1, 200, 20 + line * 0.1);
        }
        change?.Invoke(document);
        document.Save(path);
        return path;
    }

    /// <summary>Each page as width, "@rotation" when turned and "[crop box]" when it has one.</summary>
    private static string Describe(string path, string? password = null)
    {
        // Import mode is enough to read page boxes, and the password overload lets protected
        // output be checked.
        using var document = password is null ? PdfReader.Open(path, PdfDocumentOpenMode.Import) : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
        // For example, a 310-point page turned 270 degrees reads 310@270, since the media box
        // width is not swapped by rotation. A crop box is shown only when present and different
        // from the media box, and its corners use invariant formatting.
        return string.Join(",", document.Pages.Cast<PdfPage>().Select(page =>
            $"{page.MediaBox.Width:0}{(page.Rotate != 0 ? "@" + page.Rotate : "")}" +
            (page.Elements.ContainsKey("/CropBox") && !page.CropBox.Equals(page.MediaBox)
                ? FormattableString.Invariant($"[{page.CropBox.X1:0} {page.CropBox.Y1:0} {page.CropBox.X2:0} {page.CropBox.Y2:0}]") : "")));
    }

    /// <summary>
    /// One string per page as PdfPig extracts it, used to compare stamps and studio numbering.
    /// </summary>
    private static string[] Text(string path) => Pig.Open(path).GetPages().Select(page => page.Text).ToArray();

    /// <summary>
    /// Inputs follow the output. When options is null the --options pair is left out, as the
    /// metadata cleaner and the image extraction call need.
    /// </summary>
    private static (int Code, string Output, string Error) Tool(string id, string output, string? options, params string[] inputs) =>
        Rentalor.Run(null, [id, output, .. inputs, .. options is null ? Array.Empty<string>() : ["--options", options]]);

    /// <summary>
    /// Uppercase hex SHA-256 of the file's bytes, the form Plan writes into sourceSha256s.
    /// </summary>
    private static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Theory]
    [InlineData("pdf.merge", "{}", "300,310,320,300,310,320")]
    [InlineData("pdf.extract", """{"pages":"3,1"}""", "320,300")]
    [InlineData("pdf.delete", """{"pages":"2"}""", "300,320")]
    [InlineData("pdf.remove_blank", """{"pages":"2"}""", "300,320")]
    [InlineData("pdf.copy", """{"pages":"2"}""", "300,310,310,320")]
    [InlineData("pdf.reorder", """{"pages":"3-1"}""", "320,310,300")]
    [InlineData("pdf.rotate", """{"pages":"2-3","rotation":270}""", "300,310@270,320@270")]
    [InlineData("pdf.rotate", "{}", "300@90,310@90,320@90")]
    [InlineData("pdf.crop", """{"cropLeftMm":10,"cropTopMm":20}""", "300[28 0 300 343],310[28 0 310 343],320[28 0 320 343]")]
    [InlineData("pdf.normalize", """{"imageOrientation":"Landscape","imageMarginMm":10}""", "842,842,842")]
    public void PageToolsWriteTheChosenPages(string tool, string options, string expected)
    {
        // On the 300,310,320 source, merge takes the file twice for six pages, copy repeats page
        // 2, and 3-1 reverses the order. Rotate without pages turns every page by 90. Crop expects
        // 10 mm ≈ 28 points off the left and 20 mm ≈ 57 points off the 400-point top, leaving 343.
        var dir = Rentalor.Folder();
        var source = Make(dir, "a.pdf");
        // Only merge gets the source twice.
        var run = Tool(tool, Path.Combine(dir, "out.pdf"), options, tool == "pdf.merge" ? [source, source] : [source]);
        Assert.True(run.Code == 0, run.Error);
        Assert.Equal(expected, Describe(Path.Combine(dir, "out.pdf")));
    }

    [Fact]
    public void MetadataIsWrittenReadAndCleaned()
    {
        var dir = Rentalor.Folder();
        string source = Make(dir, "a.pdf"), edited = Path.Combine(dir, "meta.pdf"), cleaned = Path.Combine(dir, "clean.pdf");
        // Accented values check that non-ASCII text survives the write and the read.
        Assert.Equal(0, Tool("pdf.metadata", edited, """{"metadataTitle":"Cím","metadataAuthor":"Szerző","metadataSubject":"Tárgy","metadataKeywords":"a, b"}""", source).Code);
        var read = Rentalor.Run(null, "pdf-metadata", edited);
        Assert.Equal(("Cím", "Szerző", "Tárgy", "a, b"), Fields(read.Output));
        // Cleaning runs on the edited file, so the fields start out filled. Empty strings, not
        // nulls, are expected back.
        Assert.Equal(0, Tool("pdf.clean_metadata", cleaned, null, edited).Code);
        Assert.Equal(("", "", "", ""), Fields(Rentalor.Run(null, "pdf-metadata", cleaned).Output));

        static (string?, string?, string?, string?) Fields(string json)
        {
            var root = JsonDocument.Parse(json).RootElement;
            return (root.GetProperty("title").GetString(), root.GetProperty("author").GetString(),
                root.GetProperty("subject").GetString(), root.GetProperty("keywords").GetString());
        }
    }

    [Fact]
    public void ProtectedPdfOpensOnlyWithItsPassword()
    {
        var dir = Rentalor.Folder();
        string source = Make(dir, "a.pdf"), locked = Path.Combine(dir, "locked.pdf"), open = Path.Combine(dir, "open.pdf");
        Assert.Equal(0, Tool("pdf.protect", locked, """{"password":"secret123"}""", source).Code);
        // Without a password, opening the protected output must fail.
        Assert.ThrowsAny<Exception>(() => Describe(locked));
        Assert.Equal("300,310,320", Describe(locked, "secret123"));
        // A wrong password must exit 1 and write nothing before the right password is tried.
        var wrong = Tool("pdf.unprotect", open, """{"password":"wrongpass"}""", locked);
        Assert.Equal(1, wrong.Code);
        Assert.Contains("jelszóval", wrong.Error);
        Assert.False(File.Exists(open));
        Assert.Equal(0, Tool("pdf.unprotect", open, """{"password":"secret123"}""", locked).Code);
        Assert.Equal("300,310,320", Describe(open));
    }

    [Theory]
    [InlineData("pdf.number", """{"numberStart":5}""", "5|6|7")]
    [InlineData("pdf.watermark", """{"watermarkText":"BIZALMAS"}""", "BIZALMAS|BIZALMAS|BIZALMAS")]
    public void StampsAreWrittenOnEveryPage(string tool, string options, string expected)
    {
        // numberStart 5 is expected to number the three pages 5, 6 and 7, while the watermark text
        // repeats on each page.
        var dir = Rentalor.Folder();
        var run = Tool(tool, Path.Combine(dir, "out.pdf"), options, Make(dir, "a.pdf"));
        Assert.True(run.Code == 0, run.Error);
        Assert.Equal(expected, string.Join("|", Text(Path.Combine(dir, "out.pdf"))));
    }

    [Theory]
    [InlineData("{}", "oldal_0001.pdf:300;oldal_0002.pdf:310;oldal_0003.pdf:320")]
    [InlineData("""{"splitMode":"Ranges","pages":"3, 1-2"}""", "resz_0001.pdf:320;resz_0002.pdf:300,310")]
    public void SplitWritesOneFilePerPart(string options, string expected)
    {
        var dir = Rentalor.Folder();
        // Split writes several files, so its output argument is a folder created beforehand.
        var output = Directory.CreateDirectory(Path.Combine(dir, "parts")).FullName;
        var run = Tool("pdf.split", output, options, Make(dir, "a.pdf"));
        Assert.True(run.Code == 0, run.Error);
        // Files sorted by name, each with its page widths. By default there is one page per file.
        // Ranges "3, 1-2" gives page 3 alone, then pages 1 and 2 together.
        Assert.Equal(expected, string.Join(";", Directory.GetFiles(output).Order().Select(file => Path.GetFileName(file) + ":" + Describe(file))));
    }

    [Theory]
    [InlineData("pdf.compress", "{}")]
    [InlineData("pdf.compress_target", """{"targetSizeBytes":60000}""")]
    public void CompressionShrinksRawContent(string tool, string options)
    {
        var dir = Rentalor.Folder();
        // The raw source is large and uncompressed. The output must drop below both 60000 bytes
        // and a quarter of the source while keeping every page width.
        string source = Make(dir, "raw.pdf", raw: true), output = Path.Combine(dir, "out.pdf");
        var run = Tool(tool, output, options, source);
        Assert.True(run.Code == 0, run.Error);
        Assert.True(new FileInfo(output).Length < Math.Min(60000, new FileInfo(source).Length / 4));
        Assert.Equal(Describe(source), Describe(output));
    }

    [Fact]
    public void CompressTargetCopiesASourceThatFits()
    {
        var dir = Rentalor.Folder();
        string source = Make(dir, "a.pdf"), output = Path.Combine(dir, "out.pdf");
        // A target far above the source size is expected to yield a byte-for-byte copy of the
        // source.
        Assert.Equal(0, Tool("pdf.compress_target", output, """{"targetSizeBytes":10000000}""", source).Code);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(output));
    }

    [Theory]
    [InlineData("pdf.extract", """{"pages":"2,9"}""", "plain", "nem létezik")]
    [InlineData("pdf.extract", """{"pages":"1;2"}""", "plain", "Érvénytelen oldalmegadás")]
    [InlineData("pdf.reorder", """{"pages":"1,1,2"}""", "plain", "csak egyszer")]
    [InlineData("pdf.reorder", """{"pages":"1,2"}""", "plain", "pontosan egyszer")]
    [InlineData("pdf.delete", """{"pages":"1-3"}""", "plain", "Nem törölhető minden oldal")]
    [InlineData("pdf.rotate", "{}", "owner", "Titkosított PDF")]
    [InlineData("pdf.rotate", "{}", "user", "titkosított vagy nem támogatott")]
    [InlineData("pdf.compress", "{}", "user", "titkosított vagy nem támogatott")]
    [InlineData("pdf.rotate", "{}", "openaction", "összetett szerkezetet")]
    [InlineData("pdf.extract_images", "{}", "annots", "megjegyzéseket")]
    [InlineData("pdf.split", """{"splitMode":"Ranges"}""", "plain", "Add meg az oldalakat")]
    [InlineData("pdf.metadata", """{"metadataTitle":"Cím"}""", "plain", "metaadatmezők")]
    [InlineData("pdf.compress", "{}", "plain", "Új fájl nem készült")]
    [InlineData("pdf.compress_target", """{"targetSizeBytes":2000}""", "raw", "célméret")]
    public void RefusedInputsLeaveNoOutput(string tool, string options, string source, string message)
    {
        // Cases: page 9 of three, a semicolon separator, a repeated page, an incomplete reorder,
        // deleting every page, an owner-only password, a user password, an /OpenAction entry, an
        // empty /Annots array, Ranges without pages, a lone title for metadata, compressing the
        // plain source, and a 2000-byte target for the raw source.
        var dir = Rentalor.Folder();
        var input = Make(dir, "a.pdf", raw: source == "raw", change: document =>
        {
            // With owner, only the owner password has a value, so the file still opens without a
            // password. With user, a user password is set as well.
            if (source is "owner" or "user") { document.SecuritySettings.UserPassword = source == "user" ? "secret123" : ""; document.SecuritySettings.OwnerPassword = "owner-pass"; }
            if (source == "openaction") document.Internals.Catalog.Elements.SetName("/OpenAction", "/Next");
            // An empty annotation array on the first page is enough for the refusal case.
            if (source == "annots") document.Pages[0].Elements["/Annots"] = new PdfArray(document);
        });
        // Tools that write several files get a pre-created folder, and the others get a file path.
        var output = tool is "pdf.split" or "pdf.extract_images" ? Directory.CreateDirectory(Path.Combine(dir, "out")).FullName : Path.Combine(dir, "out.pdf");
        var run = Tool(tool, output, options, input);
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        // Passes when no output file exists, or when the output folder exists but is empty.
        Assert.False(File.Exists(output) || Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any());
    }

    /// <summary>
    /// In this triple-dollar raw string only {{{ }}} interpolate, so the single and double braces
    /// stay literal JSON. Hashes follow the order of sources, and extra is placed inside studioPlan
    /// right after the pages array.
    /// </summary>
    private static string Plan(string[] sources, string pages, string extra = "") =>
        $$$"""{"studioPlan":{"sourceSha256s":[{{{string.Join(",", sources.Select(source => $"\"{Sha(source)}\""))}}}],"pages":[{{{pages}}}]{{{extra}}}}}""";

    [Fact]
    public void StudioComposesPlannedPages()
    {
        var dir = Rentalor.Folder();
        string first = Make(dir, "a.pdf"), second = Make(dir, "b.pdf", 1), output = Path.Combine(dir, "out.pdf");
        // Output order: the 300-wide page of b with a text box, page 3 of a (320 wide) turned and
        // cropped, then page 1 of a with a box without text. Numbering from 7 gives 7, 8 and 9,
        // and the first page's note comes before its number.
        var plan = Plan([first, second], """
            {"sourceIndex":1,"pageIndex":0,"annotations":[{"left":10,"top":10,"width":150,"height":40,"text":"Jegyzet"}]},
            {"sourceIndex":0,"pageIndex":2,"rotationDegrees":90,"crop":{"left":5,"top":10,"right":20,"bottom":40}},
            {"sourceIndex":0,"pageIndex":0,"annotations":[{"left":10,"top":10,"width":50,"height":20}]}
            """, ""","numbering":{"start":7}""");
        // The sources are passed in the same order as their hashes in the plan.
        var run = Tool("pdf.studio", output, plan, first, second);
        Assert.True(run.Code == 0, run.Error);
        // Turned a quarter clockwise, the top margin comes off the left edge and the right margin off the top.
        Assert.Equal("300,320@90[10 5 280 380],300", Describe(output));
        Assert.Equal(["Jegyzet7", "8", "9"], Text(output));
    }

    [Theory]
    [InlineData("""{"sourceIndex":0,"pageIndex":0}""", true, "megváltozott")]
    [InlineData("""{"sourceIndex":0,"pageIndex":3}""", false, "nem létező oldalra")]
    [InlineData("""{"sourceIndex":0,"pageIndex":0,"rotationDegrees":45}""", false, "90 fok")]
    [InlineData("""{"sourceIndex":0,"pageIndex":0,"crop":{"left":150,"top":0,"right":150,"bottom":0}}""", false, "1 × 1 pont")]
    [InlineData("""{"sourceIndex":0,"pageIndex":0,"annotations":[{"left":250,"top":10,"width":100,"height":20}]}""", false, "látható oldalon belül")]
    public void StudioRefusesPlansItCannotFollow(string page, bool changed, string message)
    {
        // Cases: the source changed after hashing, page index 3 when only 0 to 2 exist, a
        // 45-degree turn, left and right crops of 150 that consume the whole 300-point width, and
        // a 100-wide box at 250 that reaches 350.
        var dir = Rentalor.Folder();
        string source = Make(dir, "a.pdf"), output = Path.Combine(dir, "out.pdf");
        var plan = Plan([source], page);
        // Rewrites a.pdf with two pages after Plan hashed it, so the hash no longer matches the
        // file.
        if (changed) Make(dir, "a.pdf", 2);
        var run = Tool("pdf.studio", output, plan, source);
        Assert.Equal(1, run.Code);
        Assert.Contains(message, run.Error);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void ExtractImagesWritesTheJpegAsIsAndThePngDecoded()
    {
        var dir = Rentalor.Folder();
        string jpeg = Path.Combine(dir, "a.jpg"), png = Path.Combine(dir, "b.png");
        // Makes one 64 × 48 test frame as a JPEG and as a PNG. WaitForExit makes sure each file
        // exists before PDFsharp reads it.
        foreach (var (file, format) in new[] { (jpeg, "yuvj420p"), (png, "rgb24") })
            Process.Start("ffmpeg", ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=64x48", "-frames:v", "1", "-pix_fmt", format, file])!.WaitForExit();
        var source = Make(dir, "images.pdf", 1, change: document =>
        {
            // Append draws after the page's existing line instead of replacing its content.
            using var graphics = XGraphics.FromPdfPage(document.Pages[0], XGraphicsPdfPageOptions.Append);
            graphics.DrawImage(XImage.FromFile(jpeg), 10, 10, 64, 48);
            graphics.DrawImage(XImage.FromFile(png), 10, 100, 64, 48);
        });
        var output = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        var run = Tool("pdf.extract_images", output, null, source);
        Assert.True(run.Code == 0, run.Error);
        Assert.Equal(["oldal_0001_kep_0001.jpg", "oldal_0001_kep_0002.png"], Directory.GetFiles(output).Select(Path.GetFileName).Order());
        // The extracted JPEG must be byte-identical to the file that was embedded.
        Assert.Equal(File.ReadAllBytes(jpeg), File.ReadAllBytes(Path.Combine(output, "oldal_0001_kep_0001.jpg")));
        // Bytes 1 to 3 of any PNG file spell PNG, right after the first signature byte.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(output, "oldal_0001_kep_0002.png")), 1, 3));
    }

    [Fact]
    public void EnginesVerbListsPdfSharpAsAvailable()
    {
        var run = Rentalor.Run(null, "engines");
        Assert.Equal(0, run.Code);
        var pdfsharp = JsonDocument.Parse(run.Output).RootElement.EnumerateArray()
            .Single(engine => engine.GetProperty("capability").GetProperty("id").GetString() == "pdfsharp");
        // The pdfsharp capability is expected to list exactly 18 operations.
        Assert.Equal(18, pdfsharp.GetProperty("capability").GetProperty("operations").GetArrayLength());
        Assert.True(pdfsharp.GetProperty("availability").GetProperty("isAvailable").GetBoolean());
    }
}
