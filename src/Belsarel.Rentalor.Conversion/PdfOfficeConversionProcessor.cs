/*
 * Converts one local PDF into a Word or Excel package. It extracts positioned letters, and for
 * Word also embedded images, groups them into rows and cells, and passes the pages to
 * OfficePackageWriter. ProcessAsync and CreateTablePreviewAsync both run on a worker thread, check
 * the path and the opened handle, and read the whole file into memory under a size limit. They
 * then hand the bytes to ReadPages, which checks structure with PdfSharp before extracting text
 * with PdfPig. The Excel table flow has two steps: CreateTablePreview returns the cells of a
 * selected region with a SHA-256 of the file, and a later ExcelStudioPlan carrying that hash and
 * edited rows is accepted only for the same bytes. Output goes to a temporary file beside the
 * target and is moved into place without overwriting.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Pdf;
using Microsoft.Win32.SafeHandles;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Graphics;
using UpstreamParsingOptions = UglyToad.PdfPig.ParsingOptions;
using PdfDocument = UglyToad.PdfPig.PdfDocument;
using PdfRectangle = UglyToad.PdfPig.Core.PdfRectangle;

namespace Belsarel.Rentalor.Conversion;

public sealed class PdfOfficeConversionProcessor : IDocumentProcessor
{
	/// <summary>
	/// Data key that FailVisual sets and RequiresVisibleOcrFallback reads; it marks Word-mode
	/// failures where page graphics cover or clip text or images.
	/// </summary>
	private const string VisibleOcrFallbackKey = "Belsarel.PdfWord.VisibleOcrFallback";

	/// <summary>
	/// Windows API used by VerifyFinalPath to get the path an open handle really refers to once any
	/// redirection is resolved.
	/// </summary>
	[DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern uint GetFinalPathNameByHandle(
		SafeFileHandle handle,
		StringBuilder path,
		uint size,
		uint flags
	);

	/// <summary>
	/// True only for exceptions thrown by FailVisual. ReadPages rethrows UserOperationException
	/// unchanged, so the flag reaches the caller intact.
	/// </summary>
	public static bool RequiresVisibleOcrFallback(Exception error) =>
		error is UserOperationException && error.Data[VisibleOcrFallbackKey] is true;

	public bool CanProcess(string toolId) =>
		toolId is "office.pdf_word" or "office.pdf_excel";

	public bool ProducesDirectory(string toolId) => false;

	public string GetOutputExtension(string toolId) => toolId switch
	{
		"office.pdf_word" => ".docx",
		"office.pdf_excel" => ".xlsx",
		_ => throw new UserOperationException("Ismeretlen PDF → Office művelet."),
	};

	public string GetOutputSuffix(string toolId, PdfOptions options) =>
		GetOutputExtension(toolId);

	public Task<DocumentResult> ProcessAsync(
		string toolId,
		IReadOnlyList<string> sourcePaths,
		string temporaryOutput,
		PdfOptions options,
		Action<double> progress,
		CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		// Exactly one source path is accepted; several inputs are rejected here rather than
		// merged.
		if (!CanProcess(toolId) || sourcePaths.Count != 1)
			throw new UserOperationException("Egy PDF-fájl szükséges az Office-konverzióhoz.");

		string source = sourcePaths[0];
		// The plan reference is taken before Task.Run, so a later assignment to
		// options.ExcelStudioPlan does not reach the worker.
		ExcelStudioPlan? snapshot = options.ExcelStudioPlan;
		return Task.Run(() => Process(toolId, source, temporaryOutput, snapshot, progress, token), token);
	}

	public Task<PdfTablePreview> CreateTablePreviewAsync(
		string sourcePath,
		PdfTableSelection selection,
		CancellationToken token = default) =>
		Task.Run(() => CreateTablePreview(sourcePath, selection, token), token);

	private DocumentResult Process(
		string toolId,
		string sourcePath,
		string outputPath,
		ExcelStudioPlan? studioPlan,
		Action<double> progress,
		CancellationToken token)
	{
		// For the source, every folder up to the root and the file itself are checked for reparse
		// points; for the output, the check starts at its parent folder, because the output must
		// not exist yet.
		string source = CheckPath(sourcePath, true);
		string output = CheckPath(outputPath, false);
		if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) Fail("PDF-forrás szükséges.");
		// Early check that gives a readable message; File.Move below uses overwrite false and
		// still refuses if the name appears in the meantime.
		if (File.Exists(output) || Directory.Exists(output)) Fail("A kimeneti név már létezik; nem írjuk felül.");
		using FileStream stream = new(source, FileMode.Open, FileAccess.Read, FileShare.Read);
		// Compares the path the opened handle really points to with the checked path, so a link
		// placed after CheckPath ran is caught.
		VerifyFinalPath(stream.SafeFileHandle, source);
		if (stream.Length <= 0 || stream.Length > 52_428_800) Fail("A PDF legfeljebb 50 MiB lehet és nem lehet üres.");
		progress(1);
		// The 50 MiB limit above keeps this checked cast within int range.
		byte[] bytes = new byte[checked((int)stream.Length)];
		for (int offset = 0; offset < bytes.Length;)
		{
			token.ThrowIfCancellationRequested();
			int read = stream.Read(bytes, offset, Math.Min(81_920, bytes.Length - offset));
			// A zero-byte read before the buffer is full means the file shrank after its length
			// was taken.
			if (read == 0) throw new EndOfStreamException();
			offset += read;
			// Reading covers progress 1 to 4; halfway through gives 1 + 3.0 * 0.5 = 2.5. ReadPages
			// then reports 5 to 80.
			progress(1 + 3.0 * offset / bytes.Length);
		}

		List<ExtractedPage> pages;
		if (toolId == "office.pdf_excel" && studioPlan is not null)
		{
			ValidateStudioPlan(studioPlan, bytes);
			// The null-forgiving accesses rely on ValidateStudioPlan, which has already failed
			// when TableSelection or EditedRows is null.
			PdfTableSelection selection = studioPlan.TableSelection!;
			// With a page index, ReadPages yields only that page, so Single succeeds once the
			// index has passed its range check.
			ExtractedPage selected = FilterRegion(
				ReadPages(bytes, false, progress, token, selection.PageIndex).Single(),
				selection);
			// The region must still form a valid table before the user's edited rows replace its
			// cells.
			ValidateTable(selected);
			pages = [ReplaceRows(selected, studioPlan.EditedRows!)];
		}
		else
		{
			// Word mode skips the rotation and crop-box check, extracts images, and allows
			// graphics that pass ValidateWordGraphics.
			pages = ReadPages(bytes, toolId == "office.pdf_word", progress, token);
			// Without a plan, every page must form one table on its own.
			if (toolId == "office.pdf_excel")
				foreach (ExtractedPage page in pages) ValidateTable(page);
		}
		using MemoryStream office = new();
		if (toolId == "office.pdf_word") OfficePackageWriter.WriteWord(office, pages, token);
		else OfficePackageWriter.WriteWorkbook(office, pages, token);
		// The package size is limited before anything is written to disk.
		if (office.Length > 33_554_432) Fail("Az Office-kimenet meghaladná a 32 MiB korlátot.");
		progress(95);
		token.ThrowIfCancellationRequested();
		// The temporary file sits in the output's folder, so the final move stays in the same
		// directory. The GUID keeps its name from clashing with existing files.
		string temporary = Path.Combine(Path.GetDirectoryName(output)!,
			".rentalor-pdf-office-" + Guid.NewGuid().ToString("N") + ".tmp");
		try
		{
			using (FileStream destination = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				// The temporary file's handle is checked the same way as the source, so a
				// redirected folder is caught before data is written.
				VerifyFinalPath(destination.SafeFileHandle, temporary);
				office.Position = 0;
				byte[] buffer = new byte[81_920];
				for (int read; (read = office.Read(buffer)) != 0;)
				{
					token.ThrowIfCancellationRequested();
					destination.Write(buffer, 0, read);
				}
				// Flush(true) pushes the data to disk before the move exposes the file under its
				// final name.
				destination.Flush(true);
			}
			token.ThrowIfCancellationRequested();
			progress(99);
			token.ThrowIfCancellationRequested();
			// With overwrite false, an existing output makes the move throw instead of being
			// replaced. After a successful move, the finally block finds no temporary file to
			// delete.
			File.Move(temporary, output, false);
		}
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
		return new DocumentResult(1);
	}

	/// <summary>
	/// Reads pages in two passes. PdfSharp in import mode checks document rules, the page count
	/// and, for Excel, page geometry; PdfPig then extracts letters and images. A null onlyPageIndex
	/// reads every page. Any failure other than UserOperationException, cancellation or
	/// out-of-memory is replaced by one generic unreadable-document message.
	/// </summary>
	private static List<ExtractedPage> ReadPages(
		byte[] bytes,
		bool word,
		Action<double> progress,
		CancellationToken token,
		int? onlyPageIndex = null)
	{
		try
		{
			using (MemoryStream input = new(bytes, false))
			using (PdfSharp.Pdf.PdfDocument layout = PdfReader.Open(input, PdfDocumentOpenMode.Import))
			{
				if (word) ValidateWordSource(layout);
				else PdfSharpProcessor.ValidateSource(layout, false);
				// The 100-page limit applies even when only one page is selected.
				if (layout.PageCount > 100) Fail("Legfeljebb 100 PDF-oldal alakítható át.");
				// Both tests are false for a null index, so reading all pages passes this check.
				if (onlyPageIndex is < 0 || onlyPageIndex >= layout.PageCount)
					Fail("A kijelölt PDF-oldal nem létezik.");
				if (!word)
					for (int index = 0; index < layout.PageCount; index++)
					{
						if (onlyPageIndex is not null && index != onlyPageIndex.Value) continue;
						PdfSharp.Pdf.PdfPage page = layout.Pages[index];
						token.ThrowIfCancellationRequested();
						PdfSharp.Pdf.PdfRectangle media = page.MediaBox;
						// A page without its own /CropBox entry is compared with its own media box
						// and passes. Excel mode rejects any rotation and any crop box whose
						// corners differ from the media box by more than .01.
						PdfSharp.Pdf.PdfRectangle clip = page.Elements.ContainsKey("/CropBox")
							? page.CropBox : media;
						if (page.Rotate != 0 ||
							Math.Abs(media.X1 - clip.X1) > .01 || Math.Abs(media.Y1 - clip.Y1) > .01 ||
							Math.Abs(media.X2 - clip.X2) > .01 || Math.Abs(media.Y2 - clip.Y2) > .01)
							Fail("Elforgatott vagy vágott oldalkeretű PDF-konverzió még nem támogatott.");
					}
			}

			progress(5);
			using PdfDocument document = PdfDocument.Open(bytes,
				new UpstreamParsingOptions { UseLenientParsing = false });
			List<ExtractedPage> result = [];
			int totalCharacters = 0, totalImages = 0;
			long totalImageBytes = 0, totalImagePixels = 0;
			foreach (Page pdfPig in document.GetPages())
			{
				if (onlyPageIndex is not null && pdfPig.Number - 1 != onlyPageIndex.Value) continue;
				token.ThrowIfCancellationRequested();
				// Example: page 3 of 10 starts at 5 + 75 * 2 / 10 = 20 and ends at 27.5.
				progress(5 + 75.0 * (pdfPig.Number - 1) / document.NumberOfPages);
				List<ExtractedImage> images = word
					? ExtractImages(pdfPig, ref totalImages, ref totalImageBytes,
						ref totalImagePixels, token)
					: [];
				// Excel mode rejects any page that contains an image.
				if (!word && pdfPig.NumberOfImages > 0)
					Fail($"A(z) {pdfPig.Number}. oldal képet tartalmaz. A PDF → Excel konverter kizárólag képek nélküli táblázatot kezel.");
				if (word) ValidateWordGraphics(pdfPig, images);
				else if (pdfPig.Paths.Any(path => path.IsFilled || path.IsClipping))
					Fail("Kitöltött grafikát vagy vágómaszkot tartalmazó PDF-konverzió még nem támogatott.");
				// A page needs at least one letter or image, and more than 100000 letters fail.
				if (pdfPig.Letters.Count > 100000 || (pdfPig.Letters.Count == 0 && images.Count == 0))
					Fail($"A(z) {pdfPig.Number}. oldalon nincs kinyerhető szöveg vagy kép, illetve túl sok karakter található.");
				Letter[] letters = pdfPig.Letters.ToArray();
				foreach (Letter letter in letters)
				{
					token.ThrowIfCancellationRequested();
					// Each letter needs finite coordinates, a size from .1 to 300, and start and
					// end baselines within .1 in Y. It must not run leftward by more than .1 and
					// must use plain fill rendering, so stroked or invisible text fails.
					if (!double.IsFinite(letter.StartBaseLine.X) || !double.IsFinite(letter.StartBaseLine.Y) ||
						!double.IsFinite(letter.EndBaseLine.X) || !double.IsFinite(letter.EndBaseLine.Y) ||
						!double.IsFinite(letter.PointSize) || letter.PointSize is < .1 or > 300 ||
						Math.Abs(letter.StartBaseLine.Y - letter.EndBaseLine.Y) > .1 ||
						letter.EndBaseLine.X < letter.StartBaseLine.X - .1 ||
						letter.RenderingMode != TextRenderingMode.Fill)
						Fail("Csak vízszintes, balról jobbra haladó, látható kitöltött szöveg támogatott.");
					// Letters may exceed the page width by .5 on either side, but their baseline Y
					// must lie within the page height.
					if (letter.StartBaseLine.X < -.5 || letter.EndBaseLine.X > pdfPig.Width + .5 ||
						letter.StartBaseLine.Y < 0 || letter.StartBaseLine.Y > pdfPig.Height)
						Fail("Oldalkeretből kilógó PDF-szöveg nem alakítható át biztonságosan.");
					// An empty value or the replacement character means the font's mapping to
					// Unicode failed. The ranges cover Hebrew, Arabic and related right-to-left
					// blocks and their presentation forms, which GroupRows would put in
					// left-to-right order.
					if (string.IsNullOrEmpty(letter.Value) ||
						letter.Value.Contains('�') ||
						letter.Value.Any(character =>
							character is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF'))
						Fail("A PDF betűkódolása vagy írásiránya nem támogatott. Szövegfelismerésre lehet szükség.");
					// Characters not allowed in XML throw XmlException here, and the final catch
					// turns it into the generic unreadable message.
					XmlConvert.VerifyXmlChars(letter.Value);
					totalCharacters += letter.Value.Length;
					// The character total runs across all pages read, not per page.
					if (totalCharacters > 1000000) Fail("Legfeljebb egymillió karakter alakítható át.");
				}
				List<ExtractedRow> rows = GroupRows(letters, token);
				if (rows.Count > 10000) Fail("Az oldal szövegsorainak száma nem támogatott.");
				result.Add(new ExtractedPage(pdfPig.Number, pdfPig.Width, pdfPig.Height, rows, images));
				progress(5 + 75.0 * pdfPig.Number / document.NumberOfPages);
			}
			return result;
		}
		catch (UserOperationException) { throw; }
		catch (OperationCanceledException) { throw; }
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			throw new UserOperationException(
				"A PDF nem olvasható szabályos szöveges dokumentumként. " +
				"Sérült, védett vagy nem támogatott szerkezetű lehet.");
		}
	}

	/// <summary>
	/// Applies the same path, handle and size checks as Process, without progress. It returns the
	/// zero-based page index, the page size, each row's cell texts and an uppercase hex SHA-256 of
	/// the file, which ValidateStudioPlan later compares.
	/// </summary>
	private static PdfTablePreview CreateTablePreview(
		string sourcePath,
		PdfTableSelection selection,
		CancellationToken token)
	{
		// The selection is validated before any file access, so bad ratios fail without I/O.
		ValidateSelection(selection);
		string source = CheckPath(sourcePath, true);
		if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
			Fail("PDF-forrás szükséges.");
		using FileStream stream = new(source, FileMode.Open, FileAccess.Read, FileShare.Read);
		VerifyFinalPath(stream.SafeFileHandle, source);
		if (stream.Length <= 0 || stream.Length > 52_428_800)
			Fail("A PDF legfeljebb 50 MiB lehet és nem lehet üres.");
		byte[] bytes = new byte[checked((int)stream.Length)];
		for (int offset = 0; offset < bytes.Length;)
		{
			token.ThrowIfCancellationRequested();
			int read = stream.Read(bytes, offset, Math.Min(81_920, bytes.Length - offset));
			if (read == 0) throw new EndOfStreamException();
			offset += read;
		}
		ExtractedPage selected = FilterRegion(ReadPages(bytes, false, _ => { }, token,
			selection.PageIndex).Single(), selection);
		ValidateTable(selected);
		return new PdfTablePreview(
			selected.Number - 1,
			selected.Width,
			selected.Height,
			selected.Rows.Select(row => (IReadOnlyList<string>)row.Cells
				.Select(cell => cell.Text).ToArray()).ToArray(),
			Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)));
	}

	/// <summary>
	/// Selection ratios run from the top-left, while PDF Y runs up from the bottom. With height
	/// 800, TopRatio .25 and HeightRatio .5, top = 600 and bottom = 200. With width 600, LeftRatio
	/// .1 and WidthRatio .5, cells whose midpoint lies in 60..360 stay. A row is kept by its
	/// baseline and dropped if no cells remain.
	/// </summary>
	private static ExtractedPage FilterRegion(
		ExtractedPage page,
		PdfTableSelection selection)
	{
		ValidateSelection(selection);
		double left = selection.LeftRatio * page.Width;
		double right = (selection.LeftRatio + selection.WidthRatio) * page.Width;
		double top = (1 - selection.TopRatio) * page.Height;
		double bottom = (1 - selection.TopRatio - selection.HeightRatio) * page.Height;
		ExtractedRow[] rows = [.. page.Rows
			.Where(row => row.Baseline >= bottom && row.Baseline <= top)
			.Select(row => row with
			{
				Cells = [.. row.Cells
					.Where(cell => (cell.Left + cell.Right) / 2 >= left &&
						(cell.Left + cell.Right) / 2 <= right)],
			})
			.Where(row => row.Cells.Count > 0)];
		return page with { Rows = rows };
	}

	/// <summary>
	/// Rebuilds rows from user edits with geometry derived from indices. Column 2 spans 200 to 240,
	/// and row 3 sits at Height - 36, so rows descend 12 units each in input order. These checks
	/// stand in for ValidateTable, whose alignment tests would not apply to this geometry.
	/// </summary>
	private static ExtractedPage ReplaceRows(
		ExtractedPage page,
		IReadOnlyList<ExcelCellRow> editedRows)
	{
		int rowCount = editedRows.Count;
		if (rowCount is < 2 or > 10_000) Fail("Az Excel-előnézet 2–10000 adatsort tartalmazhat.");
		// Reading editedRows[0] is valid because the count check above requires at least two rows.
		int columns = editedRows[0].Cells.Count;
		if (columns is < 2 or > 20 || editedRows.Any(row => row.Cells.Count != columns))
			Fail("Minden Excel-előnézeti sorban 2–20 azonos számú cella szükséges.");
		List<ExtractedRow> rows = new(editedRows.Count);
		for (int rowIndex = 0; rowIndex < editedRows.Count; rowIndex++)
		{
			List<ExtractedCell> cells = new(columns);
			for (int column = 0; column < columns; column++)
			{
				// A null cell becomes empty text.
				string text = editedRows[rowIndex].Cells[column] ?? "";
				if (text.Length > 32_767) Fail("Egy Excel-cella legfeljebb 32767 karakter lehet.");
				try { XmlConvert.VerifyXmlChars(text); }
				catch (XmlException) { Fail("Az egyik szerkesztett cella nem támogatott vezérlőkaraktert tartalmaz."); }
				cells.Add(new ExtractedCell(column * 100, column * 100 + 40, text));
			}
			rows.Add(new ExtractedRow(page.Height - rowIndex * 12d, cells));
		}
		return page with { Rows = rows };
	}

	private static void ValidateStudioPlan(ExcelStudioPlan plan, byte[] sourceBytes)
	{
		// The table selection and edited rows are required here; Process relies on this with its
		// null-forgiving accesses.
		if (plan.Mode != ExcelStudioMode.PdfTable || plan.TableSelection is null || plan.EditedRows is null)
			Fail("A PDF → Excel stúdióterv érvénytelen.");
		ValidateSelection(plan.TableSelection);
		string actual = Convert.ToHexString(
			System.Security.Cryptography.SHA256.HashData(sourceBytes));
		// The comparison ignores case, so a lowercase hash in the plan still matches the uppercase
		// hex from Convert.
		if (!actual.Equals(plan.SourceSha256, StringComparison.OrdinalIgnoreCase))
			Fail("A PDF-forrás megváltozott az előnézet óta. Jelöld ki újra a táblázatot.");
	}

	/// <summary>
	/// Each ratio must be finite. Left and top must not be negative, width and height must be
	/// positive, and each sum may exceed 1 by at most 1e-6 to allow rounding. The upper bound of
	/// the page index is checked in ReadPages.
	/// </summary>
	private static void ValidateSelection(PdfTableSelection selection)
	{
		double[] values = [selection.LeftRatio, selection.TopRatio, selection.WidthRatio, selection.HeightRatio];
		if (selection.PageIndex < 0 || values.Any(value => !double.IsFinite(value))
			|| selection.LeftRatio < 0 || selection.TopRatio < 0
			|| selection.WidthRatio <= 0 || selection.HeightRatio <= 0
			|| selection.LeftRatio + selection.WidthRatio > 1.000001
			|| selection.TopRatio + selection.HeightRatio > 1.000001)
			Fail("A PDF táblázatkijelölése érvénytelen.");
	}

	/// <summary>
	/// A clipping path is accepted only when it is one closed rectangle with finite bounds larger
	/// than .1 that contains every letter and image on the page within .1. Such a path skips the
	/// fill check below. Any other clipping path ends in FailVisual.
	/// </summary>
	private static void ValidateWordGraphics(Page page, IReadOnlyList<ExtractedImage> images)
	{
		foreach (PdfPath path in page.Paths)
		{
			if (path.IsClipping)
			{
				PdfRectangle? clip = path.GetBoundingRectangle();
				if (path.Count == 1 && path[0].IsDrawnAsRectangle && path[0].IsClosed() &&
					clip.HasValue && !new double[]
					{
						clip.Value.Left, clip.Value.Bottom, clip.Value.Right, clip.Value.Top,
						clip.Value.Width, clip.Value.Height,
					}.Any(value => !double.IsFinite(value)) &&
					clip.Value.Width > .1 && clip.Value.Height > .1 &&
					!page.Letters.Any(letter => !Contains(
						clip.Value.Left, clip.Value.Bottom, clip.Value.Right, clip.Value.Top,
						letter.BoundingBox.Left, letter.BoundingBox.Bottom,
						letter.BoundingBox.Right, letter.BoundingBox.Top)) &&
					!images.Any(image => !Contains(
						clip.Value.Left, clip.Value.Bottom, clip.Value.Right, clip.Value.Top,
						image.Left, image.Bottom, image.Right, image.Top)))
					continue;
				FailVisual("A szöveget vagy képet vágó, illetve " +
					"összetett PDF-vágómaszk közvetlen konverziója nem biztonságos.");
			}
			// A filled shape fails if its bounds are unknown or if it overlaps any letter or
			// image; filled shapes that touch nothing are allowed.
			if (!path.IsFilled) continue;
			PdfRectangle? bounds = path.GetBoundingRectangle();
			if (bounds is null || page.Letters.Any(letter => Overlaps(
				bounds.Value.Left, bounds.Value.Bottom, bounds.Value.Right, bounds.Value.Top,
				letter.BoundingBox.Left, letter.BoundingBox.Bottom,
				letter.BoundingBox.Right, letter.BoundingBox.Top)) ||
				images.Any(image => Overlaps(
					bounds.Value.Left, bounds.Value.Bottom, bounds.Value.Right, bounds.Value.Top,
					image.Left, image.Bottom, image.Right, image.Top)))
				FailVisual("Szöveget vagy képet fedő kitöltött PDF-grafika "
					+ "közvetlen konverziója nem biztonságos.");
		}
	}

	/// <summary>
	/// Throws a UserOperationException flagged under VisibleOcrFallbackKey, so
	/// RequiresVisibleOcrFallback can tell these failures from other rejections.
	/// </summary>
	private static void FailVisual(string message)
	{
		throw new UserOperationException(message)
		{
			Data = { [VisibleOcrFallbackKey] = true },
		};
	}

	/// <summary>
	/// Besides the shared source rules, any object with a /Crypt filter, or a /Standard filter
	/// together with /O and /U entries, rejects the file, even when it opens without a password.
	/// </summary>
	private static void ValidateWordSource(PdfSharp.Pdf.PdfDocument document)
	{
		PdfStudioProcessor.ValidateSource(document, true);
		if (document.Internals.GetAllObjects().OfType<PdfDictionary>().Any(dictionary =>
			HasFilter(dictionary, "/Crypt") || HasFilter(dictionary, "/Standard")
				&& dictionary.Elements.ContainsKey("/O") && dictionary.Elements.ContainsKey("/U")))
			Fail("Titkosított PDF-et nem dolgozunk fel, akkor sem, ha jelszó nélkül megnyitható.");
	}

	/// <summary>
	/// Edges are compared strictly, so boxes that only touch do not overlap: spans 0..10 and 10..20
	/// give 10 &lt; 10, which is false.
	/// </summary>
	internal static bool Overlaps(
		double left1, double bottom1, double right1, double top1,
		double left2, double bottom2, double right2, double top2) =>
		left1 < right2 && right1 > left2 && bottom1 < top2 && top1 > bottom2;

	/// <summary>
	/// The inner box may stick out by up to .1 on any side; for example, a right edge of 100.05
	/// still fits inside a right edge of 100.
	/// </summary>
	internal static bool Contains(
		double outerLeft, double outerBottom, double outerRight, double outerTop,
		double left, double bottom, double right, double top) =>
		left >= outerLeft - .1 && bottom >= outerBottom - .1 &&
		right <= outerRight + .1 && top <= outerTop + .1;

	/// <summary>
	/// Resolves one indirect reference and matches either a single /Filter name or any name in a
	/// /Filter array.
	/// </summary>
	internal static bool HasFilter(PdfDictionary dictionary, string filterName)
	{
		PdfItem? filter = dictionary.Elements["/Filter"];
		if (filter is PdfReference reference) filter = reference.Value;
		return filter is PdfName name && name.Value == filterName
			|| filter is PdfArray array && array.Elements.OfType<PdfName>()
				.Any(value => value.Value == filterName);
	}

	/// <summary>
	/// The ref totals are shared across pages, so the limits of 200 images, 100 million pixels and
	/// 24 MiB apply to the whole document.
	/// </summary>
	private static List<ExtractedImage> ExtractImages(
		Page page,
		ref int totalImages,
		ref long totalBytes,
		ref long totalPixels,
		CancellationToken token)
	{
		List<ExtractedImage> result = [];
		foreach (IPdfImage image in page.GetImages())
		{
			token.ThrowIfCancellationRequested();
			// The count is incremented before the test, so the 201st image fails.
			if (++totalImages > 200 || image.WidthInSamples < 1 || image.HeightInSamples < 1)
				Fail("Legfeljebb 200 szabályos forráskép ágyazható a Word-dokumentumba.");
			totalPixels = checked(totalPixels +
				(long)image.WidthInSamples * image.HeightInSamples);
			if (totalPixels > 100_000_000) Fail("A PDF képeinek összesített felbontása túl nagy a Word-konverzióhoz.");
			if (image.IsImageMask) Fail("Önálló PDF-képmaszk Word-konverziója nem támogatott.");
			byte[] bytes;
			string extension, contentType;
			// Images that PdfPig can render as PNG are embedded as PNG. Otherwise the raw stream
			// is kept only if it starts with the JPEG start marker FF D8 and ends with the end
			// marker FF D9, and it is embedded unchanged.
			if (image.TryGetPng(out byte[]? pngBytes))
			{
				bytes = pngBytes!;
				extension = "png";
				contentType = "image/png";
			}
			else
			{
				bytes = image.RawBytes.ToArray();
				if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8
					|| bytes[^2] != 0xFF || bytes[^1] != 0xD9)
					Fail("A PDF olyan képkódolást tartalmaz, amely nem ágyazható veszteség nélkül Word-dokumentumba.");
				extension = "jpg";
				contentType = "image/jpeg";
			}
			totalBytes = checked(totalBytes + bytes.LongLength);
			if (bytes.LongLength == 0 || totalBytes > 25_165_824)
				Fail("A PDF beágyazható képei legfeljebb 24 MiB-ot foglalhatnak.");
			// Image bounds must be finite and larger than .1 on each side, and may exceed the page
			// by at most .5.
			PdfRectangle bounds = image.BoundingBox;
			if (new[]{ bounds.Left, bounds.Bottom, bounds.Right, bounds.Top,
				bounds.Width, bounds.Height }.Any(value => !double.IsFinite(value))
				|| bounds.Width <= .1 || bounds.Height <= .1
				|| bounds.Left < -.5 || bounds.Bottom < -.5
				|| bounds.Right > page.Width + .5 || bounds.Top > page.Height + .5
				)
				Fail("A PDF-kép elhelyezése túllóg a látható oldalon vagy nem támogatott.");
			result.Add(new ExtractedImage(
				bounds.Left, bounds.Bottom, bounds.Right, bounds.Top,
				bytes, extension, contentType));
		}
		return result;
	}

	/// <summary>
	/// Sorts letters top-down by baseline, then left to right, and cuts them into rows. Each row is
	/// then split into cells at wide gaps, with single spaces inserted at narrower gaps.
	/// </summary>
	private static List<ExtractedRow> GroupRows(Letter[] letters, CancellationToken token)
	{
		List<List<Letter>> groups = [];
		foreach (Letter letter in letters.OrderByDescending(l => l.StartBaseLine.Y)
			.ThenBy(l => l.StartBaseLine.X))
		{
			token.ThrowIfCancellationRequested();
			// Each letter is compared with the first letter of the current group, not the previous
			// one, so a gently sloping line cannot drift into one long row.
			if (groups.Count == 0
				|| Math.Abs(groups[^1][0].StartBaseLine.Y - letter.StartBaseLine.Y) > 1.5)
				groups.Add([]);
			groups[^1].Add(letter);
		}

		List<ExtractedRow> rows = [];
		foreach (List<Letter> group in groups)
		{
			token.ThrowIfCancellationRequested();
			Letter[] ordered = group.OrderBy(l => l.StartBaseLine.X).ToArray();
			List<ExtractedCell> cells = [];
			StringBuilder text = new();
			double left = ordered[0].StartBaseLine.X, right = left;
			bool lastSpace = false;

			void AddCell()
			{
				string value = text.ToString().Trim();
				text.Clear(); lastSpace = false;
				if (value.Length > 32767)
					Fail("Egy sor vagy cella legfeljebb 32767 karakter lehet.");
				if (value.Length > 0) cells.Add(new ExtractedCell(left, right, value));
			}

			foreach (Letter letter in ordered)
			{
				// The gap is measured from the rightmost end seen so far. For a 10-point letter,
				// overlap fails below -2.5, a new cell starts at a gap of 18 or more, and a space
				// is added above 2. For 20 points, these become -5, 30 and 4.
				double gap = letter.StartBaseLine.X - right;
				if (text.Length > 0 && gap < -Math.Max(2, Math.Abs(letter.PointSize) * .25))
					Fail("Átfedő PDF-szöveg nem alakítható át megbízhatóan.");
				if (text.Length > 0 && gap >= Math.Max(18, Math.Abs(letter.PointSize) * 1.5))
				{
					AddCell();
					left = letter.StartBaseLine.X;
				}
				else if (text.Length > 0 && gap > Math.Max(1.5, Math.Abs(letter.PointSize) * .2) &&
					!lastSpace && !string.IsNullOrWhiteSpace(letter.Value))
					text.Append(' ');
				text.Append(letter.Value);
				right = Math.Max(right, letter.EndBaseLine.X);
				// Tracks whether the text ends in whitespace, so a gap after a space does not add
				// a second one.
				lastSpace = char.IsWhiteSpace(text[^1]);
			}
			AddCell();
			// The row takes its baseline from the group's first letter in the sort, and rows with
			// only blank cells are dropped.
			if (cells.Count > 0) rows.Add(new ExtractedRow(group[0].StartBaseLine.Y, cells));
		}
		return rows;
	}

	/// <summary>
	/// Needs at least two rows and 2 to 20 columns, with the same count in every row. Each column's
	/// left edges must stay within 3 units of the first row's.
	/// </summary>
	private static void ValidateTable(ExtractedPage page)
	{
		if (page.Rows.Count == 0)
			Fail($"A(z) {page.Number}. oldalon a kijelölt területen nincs kinyerhető táblázat.");
		int count = page.Rows[0].Cells.Count;
		if (page.Rows.Count < 2 || count < 2 || count > 20 ||
			page.Rows.Any(row => row.Cells.Count != count))
			Fail($"A(z) {page.Number}. oldal nem egyértelmű táblázat. Legalább két sor, 2–20 azonosan igazított, nem üres oszlop szükséges; külön címsor és többsoros/egyesített cella nem támogatott.");
		for (int column = 0; column < count; column++)
		{
			double anchor = page.Rows[0].Cells[column].Left;
			if (page.Rows.Any(row => Math.Abs(row.Cells[column].Left - anchor) > 3))
				Fail($"A(z) {page.Number}. oldal oszlopai nem igazodnak egyértelműen. Nem találgatjuk a cellahatárokat.");
			// The widest right edge of a column plus 12 must not pass the leftmost start of the
			// next column. Rights up to 150 against a next left of 160 fail, because 162 > 160.
			if (column + 1 < count
				&& page.Rows.Max(row => row.Cells[column].Right) + 12
					> page.Rows.Min(row => row.Cells[column + 1].Left))
				Fail("Az oszlopok között nincs megbízhatóan elkülöníthető hézag.");
		}
	}

	/// <summary>
	/// Requires a fully qualified path without control characters. Its canonical form must not be a
	/// UNC path or contain a colon after the drive, which rules out alternate data streams and
	/// device paths. No folder, nor a source file, may be a reparse point.
	/// </summary>
	private static string CheckPath(string path, bool source)
	{
		if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
			path.Any(char.IsControl)) Fail("Teljes helyi fájlelérési út szükséges.");
		string result = Path.GetFullPath(path);
		if (result.StartsWith(@"\\", StringComparison.Ordinal) || result.AsSpan(2).Contains(':'))
			Fail("Hálózati, eszköz- és alternatív adatfolyam-elérés nem támogatott.");
		// File.GetAttributes throws for a missing item, so a source that does not exist fails
		// here.
		for (string? item = source ? result : Path.GetDirectoryName(result);
			item is not null; item = Path.GetDirectoryName(item))
			if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
				Fail("Hivatkozás vagy átirányított mappa helyett az eredeti helyi fájlt válaszd.");
		return result;
	}

	private static void VerifyFinalPath(SafeFileHandle handle, string expected)
	{
		// Outside Windows the handle check is skipped, and only CheckPath applies.
		if (!OperatingSystem.IsWindows()) return;
		StringBuilder finalPath = new(32_768);
		uint length = GetFinalPathNameByHandle(handle, finalPath, (uint)finalPath.Capacity, 0);
		// A return of zero is a failure, and a value at least as large as the buffer means the
		// path did not fit.
		if (length == 0 || length >= finalPath.Capacity)
			Fail("A PDF tényleges elérési útja nem ellenőrizhető.");
		string actual = finalPath.ToString();
		// With flags 0 the API returns the \\?\ form; removing the prefix lets it match the
		// ordinary path from CheckPath.
		if (actual.StartsWith(@"\\?\", StringComparison.Ordinal)) actual = actual[4..];
		if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
			Fail("A PDF-forrás elérési útja átirányításra került.");
	}

	/// <summary>
	/// DoesNotReturn tells the compiler that code after a Fail call is unreachable, so its
	/// nullability analysis treats the checked value as non-null afterwards.
	/// </summary>
	[DoesNotReturn]
	private static void Fail(string text) => throw new UserOperationException(text);
}
