using System.Text.Json;
using Belsarel.Rentalor.Conversion;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Documents;
using Belsarel.Rentalor.LegacyOffice;
using Belsarel.Rentalor.Office;

namespace Belsarel.Rentalor.App;

internal static partial class Program
{
    static partial void JoinOffice()
    {
        string libreOffice = RuntimeComponentPaths.Current.LibreOfficeExecutablePath;
        var modern = new LibreOfficeDocumentProcessor(libreOffice);
        Processors.Add(new PdfOfficeConversionProcessor());
        // .doc/.xls/.ppt → PDF goes through the legacy processor; it hands every other file to LibreOfficeDocumentProcessor.
        Processors.Add(new LegacyOfficePdfProcessor(libreOffice, modern));
        Processors.Add(modern);
        Processors.Add(new LegacyOfficeDocumentProcessor(libreOffice));
        Processors.Add(new ImagePdfProcessor());
        Processors.Add(new ImageWatermarkProcessor());
        Processors.Add(new OfficeMetadataProcessor());
        Processors.Add(new OfficeCommentsProcessor());
        // rentalor pdf-table-preview <pdf> '{"pageIndex":0,"leftRatio":0,"topRatio":0,"widthRatio":1,"heightRatio":1}'
        Verbs["pdf-table-preview"] = async (args, token) => await new PdfOfficeConversionProcessor()
            .CreateTablePreviewAsync(Path.GetFullPath(args[0]), JsonSerializer.Deserialize<PdfTableSelection>(args[1], Json)!, token);
    }
}
