using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Office;

/// <summary>
/// Checks an Excel studio plan against the workbook and returns the copy LibreOffice is given. The
/// worksheet formulas that Validate lets through for a plan are dropped here, so every cell keeps
/// only the value Excel last stored and nothing is recalculated on import.
/// </summary>
internal static class ExcelWorkbookPlanService
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    public static byte[] Apply(byte[] workbook, ExcelStudioPlan plan, CancellationToken token)
    {
        if (!Enum.IsDefined(plan.Orientation) || !double.IsFinite(plan.MarginMillimeters) || plan.MarginMillimeters is < 0 or > 50)
        { throw new UserOperationException("Érvénytelen oldaltájolás vagy margó. A margó 0–50 mm lehet."); }
        using var source = new ZipArchive(new MemoryStream(workbook, false), ZipArchiveMode.Read);
        var book = source.GetEntry("xl/workbook.xml") ?? throw new UserOperationException("Hiányos Excel-munkafüzet.");
        int sheets = Load(book).Descendants(Main + "sheet").Count();
        var selected = plan.SelectedWorksheetIndexes;
        if (selected.Count == 0 || selected.Distinct().Count() != selected.Count || selected.Any(index => index < 0 || index >= sheets))
        { throw new UserOperationException("Válasszon ki legalább egy létező munkalapot, mindegyiket egyszer."); }
        using var result = new MemoryStream();
        using (var target = new ZipArchive(result, ZipArchiveMode.Create, true))
        {
            foreach (var entry in source.Entries)
            {
                token.ThrowIfCancellationRequested();
                using var output = target.CreateEntry(entry.FullName, CompressionLevel.Optimal).Open();
                if (entry.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    var sheet = Load(entry);
                    // The <v> beside each <f> holds the stored result, which stays as a plain value.
                    sheet.Descendants(Main + "f").Remove();
                    sheet.Save(output, SaveOptions.DisableFormatting);
                }
                else { using var input = entry.Open(); input.CopyTo(output); }
            }
        }
        return result.ToArray();
    }

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var content = entry.Open();
        using var reader = XmlReader.Create(content, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 200L * 1024 * 1024 });
        return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
    }
}
