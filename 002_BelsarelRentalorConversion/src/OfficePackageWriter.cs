using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Conversion;

internal static class OfficePackageWriter
{
    public static void WriteWord(Stream output, IReadOnlyList<ExtractedPage> pages, CancellationToken token) => throw new NotImplementedException();
    public static void WriteWorkbook(Stream output, IReadOnlyList<ExtractedPage> pages, CancellationToken token) => throw new NotImplementedException();
}
