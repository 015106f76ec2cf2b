using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Belsarel.Rentalor.Conversion;

/// <summary>
/// Writes the extracted pages as a plain Office Open XML package: a Word document with one
/// paragraph per text row and the page images inline, or a workbook with one worksheet per page.
/// </summary>
internal static class OfficePackageWriter
{
	/// <summary>
	/// These are the Office Open XML namespace URIs. Word and Excel identify each part by these
	/// exact strings.
	/// </summary>
	private const string Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
	private const string Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
	private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
	private const string PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
	private const string ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
	private const string Drawing = "http://schemas.openxmlformats.org/drawingml/2006/main";
	private const string Picture = "http://schemas.openxmlformats.org/drawingml/2006/picture";
	private const string WordDrawing = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";

	public static void WriteWord(Stream output, IReadOnlyList<ExtractedPage> pages, CancellationToken token)
	{
		using ZipArchive package = new(output, ZipArchiveMode.Create, true);
		// Images are collected in the order the document references them. Position i becomes
		// "rId(i+1)" and "media/image(i+1)", so WriteImage, the relationships and the media parts
		// must all use that same numbering.
		List<ExtractedImage> media = [];
		WritePart(package, "word/document.xml", xml =>
		{
			xml.WriteStartElement("w", "document", Word);
			xml.WriteAttributeString("xmlns", "r", null, Relationships);
			xml.WriteAttributeString("xmlns", "wp", null, WordDrawing);
			xml.WriteStartElement("w", "body", Word);
			for (int number = 0; number < pages.Count; number++)
			{
				token.ThrowIfCancellationRequested();
				ExtractedPage page = pages[number];
				// Every page after the first starts with a paragraph that holds only a page break.
				if (number > 0)
				{
					xml.WriteStartElement("w", "p", Word);
					xml.WriteStartElement("w", "r", Word);
					xml.WriteStartElement("w", "br", Word);
					xml.WriteAttributeString("w", "type", Word, "page");
					xml.WriteEndElement();
					xml.WriteEndElement();
					xml.WriteEndElement();
				}
				// Rows (by baseline) and images (by top edge) keep the page's top-to-bottom order.
				foreach (object item in page.Rows.Select(row => (Y: row.Baseline, Item: (object)row))
					.Concat(page.Images.Select(image => (Y: image.Top, Item: (object)image)))
					.OrderByDescending(entry => entry.Y).Select(entry => entry.Item))
				{
					token.ThrowIfCancellationRequested();
					// Sorting by descending Y puts the highest item first, because PDF Y grows
					// upward.
					if (item is ExtractedRow row) WriteRow(xml, row);
					else WriteImage(xml, (ExtractedImage)item, media);
				}
			}
			// The section takes the first page's size; positions are kept through zero margins.
			xml.WriteStartElement("w", "sectPr", Word);
			xml.WriteStartElement("w", "pgSz", Word);
			// With no pages a fixed 595 × 842 pt size is used. Twips turns that into 11900 ×
			// 16840.
			xml.WriteAttributeString("w", "w", Word, Twips(pages.Count == 0 ? 595 : pages[0].Width));
			xml.WriteAttributeString("w", "h", Word, Twips(pages.Count == 0 ? 842 : pages[0].Height));
			// The page is marked landscape only when its width exceeds its height. Square pages
			// stay portrait.
			if (pages.Count > 0 && pages[0].Width > pages[0].Height) xml.WriteAttributeString("w", "orient", Word, "landscape");
			xml.WriteEndElement();
			xml.WriteStartElement("w", "pgMar", Word);
			foreach (string side in new[] { "top", "right", "bottom", "left", "header", "footer", "gutter" })
				xml.WriteAttributeString("w", side, Word, "0");
			xml.WriteEndElement();
			xml.WriteEndElement();
			xml.WriteEndElement();
			xml.WriteEndElement();
		});
		// This runs after document.xml has been written, because writing the document is what
		// fills the media list.
		WriteRelationships(package, "word/_rels/document.xml.rels", media.Select((image, index) =>
			("rId" + (index + 1), Relationships + "/image", "media/image" + (index + 1) + "." + image.Extension)));
		for (int index = 0; index < media.Count; index++)
		{
			token.ThrowIfCancellationRequested();
			using Stream part = package.CreateEntry("word/media/image" + (index + 1) + "." + media[index].Extension).Open();
			part.Write(media[index].Data);
		}
		// Default entries are keyed by file extension, so both image types are declared even if
		// the document contains no images.
		WriteContentTypes(package, ["png:image/png", "jpg:image/jpeg"],
			["/word/document.xml:application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"]);
		// The package-level relationship tells readers which part is the main document.
		WriteRelationships(package, "_rels/.rels",
			[("rId1", Relationships + "/officeDocument", "word/document.xml")]);
	}

	public static void WriteWorkbook(Stream output, IReadOnlyList<ExtractedPage> pages, CancellationToken token)
	{
		using ZipArchive package = new(output, ZipArchiveMode.Create, true);
		// Each page becomes its own worksheet, numbered from 1 in page order.
		for (int index = 0; index < pages.Count; index++)
		{
			token.ThrowIfCancellationRequested();
			ExtractedPage page = pages[index];
			WritePart(package, "xl/worksheets/sheet" + (index + 1) + ".xml", xml =>
			{
				xml.WriteStartElement("worksheet", Sheet);
				xml.WriteStartElement("sheetData", Sheet);
				for (int row = 0; row < page.Rows.Count; row++)
				{
					token.ThrowIfCancellationRequested();
					xml.WriteStartElement("row", Sheet);
					// Row references are 1-based. Row index 0 is written as r="1".
					xml.WriteAttributeString("r", (row + 1).ToString(CultureInfo.InvariantCulture));
					for (int column = 0; column < page.Rows[row].Cells.Count; column++)
					{
						string text = page.Rows[row].Cells[column].Text;
						// Empty cells are skipped, but the column letter still comes from the cell
						// index, so later cells keep their column.
						if (text.Length == 0) continue;
						xml.WriteStartElement("c", Sheet);
						// For example, column 0 of row 0 gives "A1", and column 26 of row 2 gives
						// "AA3".
						xml.WriteAttributeString("r", ColumnName(column) + (row + 1).ToString(CultureInfo.InvariantCulture));
						// Inline strings keep the text inside the sheet, so no shared-strings part
						// is needed.
						xml.WriteAttributeString("t", "inlineStr");
						xml.WriteStartElement("is", Sheet);
						xml.WriteStartElement("t", Sheet);
						// xml:space="preserve" keeps leading and trailing spaces in the cell text.
						xml.WriteAttributeString("xml", "space", null, "preserve");
						xml.WriteString(text);
						xml.WriteEndElement();
						xml.WriteEndElement();
						xml.WriteEndElement();
					}
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
				xml.WriteEndElement();
			});
		}
		WritePart(package, "xl/workbook.xml", xml =>
		{
			xml.WriteStartElement("workbook", Sheet);
			xml.WriteAttributeString("xmlns", "r", null, Relationships);
			xml.WriteStartElement("sheets", Sheet);
			for (int index = 0; index < pages.Count; index++)
			{
				xml.WriteStartElement("sheet", Sheet);
				// The sheet name is the PDF page number followed by a fixed suffix. sheetId and
				// the relationship ID follow the list position instead.
				xml.WriteAttributeString("name", pages[index].Number.ToString(CultureInfo.InvariantCulture) + ". oldal");
				xml.WriteAttributeString("sheetId", (index + 1).ToString(CultureInfo.InvariantCulture));
				xml.WriteAttributeString("r", "id", Relationships, "rId" + (index + 1));
				xml.WriteEndElement();
			}
			xml.WriteEndElement();
			xml.WriteEndElement();
		});
		// These targets are relative to the xl folder, where workbook.xml sits.
		WriteRelationships(package, "xl/_rels/workbook.xml.rels", pages.Select((_, index) =>
			("rId" + (index + 1), Relationships + "/worksheet", "worksheets/sheet" + (index + 1) + ".xml")));
		WriteContentTypes(package, [],
			["/xl/workbook.xml:application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml",
			.. pages.Select((_, index) => "/xl/worksheets/sheet" + (index + 1) + ".xml:application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")]);
		WriteRelationships(package, "_rels/.rels",
			[("rId1", Relationships + "/officeDocument", "xl/workbook.xml")]);
	}

	/// <summary>
	/// This needs at least one cell, because the indent is taken from Cells[0].
	/// </summary>
	private static void WriteRow(XmlWriter xml, ExtractedRow row)
	{
		// The first cell sets the indent and every further cell gets a tab stop at its left edge,
		// so columns line up as on the page.
		xml.WriteStartElement("w", "p", Word);
		xml.WriteStartElement("w", "pPr", Word);
		if (row.Cells.Count > 1)
		{
			xml.WriteStartElement("w", "tabs", Word);
			foreach (ExtractedCell cell in row.Cells.Skip(1))
			{
				xml.WriteStartElement("w", "tab", Word);
				xml.WriteAttributeString("w", "val", Word, "left");
				xml.WriteAttributeString("w", "pos", Word, Twips(cell.Left));
				xml.WriteEndElement();
			}
			xml.WriteEndElement();
		}
		xml.WriteStartElement("w", "spacing", Word);
		xml.WriteAttributeString("w", "before", Word, "0");
		xml.WriteAttributeString("w", "after", Word, "0");
		xml.WriteEndElement();
		xml.WriteStartElement("w", "ind", Word);
		xml.WriteAttributeString("w", "left", Word, Twips(row.Cells[0].Left));
		xml.WriteEndElement();
		xml.WriteEndElement();
		for (int index = 0; index < row.Cells.Count; index++)
		{
			xml.WriteStartElement("w", "r", Word);
			if (index > 0) { xml.WriteStartElement("w", "tab", Word); xml.WriteEndElement(); }
			xml.WriteStartElement("w", "t", Word);
			xml.WriteAttributeString("xml", "space", null, "preserve");
			xml.WriteString(row.Cells[index].Text);
			xml.WriteEndElement();
			xml.WriteEndElement();
		}
		xml.WriteEndElement();
	}

	/// <summary>
	/// The image is added to media first, so the 1-based number here equals its position in media
	/// and matches "rId" + number in the relationships.
	/// </summary>
	private static void WriteImage(XmlWriter xml, ExtractedImage image, List<ExtractedImage> media)
	{
		media.Add(image);
		string number = media.Count.ToString(CultureInfo.InvariantCulture);
		// The height is Top − Bottom because PDF Y grows upward. For example, a 72 pt tall image
		// gives 914400 EMU.
		string width = Emu(image.Right - image.Left), height = Emu(image.Top - image.Bottom);
		xml.WriteStartElement("w", "p", Word);
		xml.WriteStartElement("w", "pPr", Word);
		xml.WriteStartElement("w", "ind", Word);
		xml.WriteAttributeString("w", "left", Word, Twips(image.Left));
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteStartElement("w", "r", Word);
		xml.WriteStartElement("w", "drawing", Word);
		xml.WriteStartElement("wp", "inline", WordDrawing);
		xml.WriteStartElement("wp", "extent", WordDrawing);
		xml.WriteAttributeString("cx", width);
		xml.WriteAttributeString("cy", height);
		xml.WriteEndElement();
		xml.WriteStartElement("wp", "docPr", WordDrawing);
		// The drawing ID comes from the media position, so every image in the document gets a
		// different one.
		xml.WriteAttributeString("id", number);
		xml.WriteAttributeString("name", "Kép " + number);
		xml.WriteEndElement();
		xml.WriteStartElement("a", "graphic", Drawing);
		xml.WriteStartElement("a", "graphicData", Drawing);
		xml.WriteAttributeString("uri", Picture);
		xml.WriteStartElement("pic", "pic", Picture);
		xml.WriteStartElement("pic", "nvPicPr", Picture);
		xml.WriteStartElement("pic", "cNvPr", Picture);
		xml.WriteAttributeString("id", number);
		xml.WriteAttributeString("name", "image" + number + "." + image.Extension);
		xml.WriteEndElement();
		xml.WriteElementString("pic", "cNvPicPr", Picture, "");
		xml.WriteEndElement();
		xml.WriteStartElement("pic", "blipFill", Picture);
		xml.WriteStartElement("a", "blip", Drawing);
		xml.WriteAttributeString("r", "embed", Relationships, "rId" + number);
		xml.WriteEndElement();
		xml.WriteStartElement("a", "stretch", Drawing);
		xml.WriteElementString("a", "fillRect", Drawing, "");
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteStartElement("pic", "spPr", Picture);
		xml.WriteStartElement("a", "xfrm", Drawing);
		xml.WriteStartElement("a", "off", Drawing);
		xml.WriteAttributeString("x", "0");
		xml.WriteAttributeString("y", "0");
		xml.WriteEndElement();
		xml.WriteStartElement("a", "ext", Drawing);
		xml.WriteAttributeString("cx", width);
		xml.WriteAttributeString("cy", height);
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteStartElement("a", "prstGeom", Drawing);
		xml.WriteAttributeString("prst", "rect");
		xml.WriteElementString("a", "avLst", Drawing, "");
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteEndElement();
		xml.WriteEndElement();
	}

	/// <summary>
	/// Each entry is "key:content type" split at the first colon. This works because neither
	/// extensions nor the part names used here contain a colon.
	/// </summary>
	private static void WriteContentTypes(ZipArchive package, IEnumerable<string> defaults, IEnumerable<string> overrides) =>
		WritePart(package, "[Content_Types].xml", xml =>
		{
			xml.WriteStartElement("Types", ContentTypes);
			foreach (string item in new[] { "rels:application/vnd.openxmlformats-package.relationships+xml", "xml:application/xml" }.Concat(defaults))
			{
				xml.WriteStartElement("Default", ContentTypes);
				xml.WriteAttributeString("Extension", item[..item.IndexOf(':')]);
				xml.WriteAttributeString("ContentType", item[(item.IndexOf(':') + 1)..]);
				xml.WriteEndElement();
			}
			foreach (string item in overrides)
			{
				xml.WriteStartElement("Override", ContentTypes);
				xml.WriteAttributeString("PartName", item[..item.IndexOf(':')]);
				xml.WriteAttributeString("ContentType", item[(item.IndexOf(':') + 1)..]);
				xml.WriteEndElement();
			}
			xml.WriteEndElement();
		});

	private static void WriteRelationships(ZipArchive package, string name, IEnumerable<(string Id, string Type, string Target)> relationships) =>
		WritePart(package, name, xml =>
		{
			xml.WriteStartElement("Relationships", PackageRelationships);
			foreach (var (id, type, target) in relationships)
			{
				xml.WriteStartElement("Relationship", PackageRelationships);
				xml.WriteAttributeString("Id", id);
				xml.WriteAttributeString("Type", type);
				xml.WriteAttributeString("Target", target);
				xml.WriteEndElement();
			}
			xml.WriteEndElement();
		});

	/// <summary>
	/// The using declarations dispose in reverse order. The XmlWriter flushes into the entry stream
	/// before that stream closes.
	/// </summary>
	private static void WritePart(ZipArchive package, string name, Action<XmlWriter> write)
	{
		using Stream part = package.CreateEntry(name, CompressionLevel.Optimal).Open();
		using XmlWriter xml = XmlWriter.Create(part, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
		// WriteStartDocument(true) writes standalone="yes" into the XML declaration.
		xml.WriteStartDocument(true);
		write(xml);
		xml.WriteEndDocument();
	}

	// One point is 20 twips and 12700 EMU; negative positions are clamped to the page edge.
	private static string Twips(double points) => ((long)Math.Round(Math.Max(0, points) * 20)).ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// For example, a 10 pt width gives 127000 EMU, and any negative width gives 0.
	/// </summary>
	private static string Emu(double points) => ((long)Math.Round(Math.Max(0, points) * 12700)).ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// This converts a 0-based column index to letters in bijective base 26. For example, 0 gives
	/// "A", 25 gives "Z", 26 gives "AA" and 701 gives "ZZ".
	/// </summary>
	private static string ColumnName(int index)
	{
		string name = "";
		for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
		return name;
	}
}
