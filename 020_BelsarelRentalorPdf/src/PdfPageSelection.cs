using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Pdf;

public static class PdfPageSelection
{
    public static IReadOnlyList<int[]> Split(PdfOptions options, int pageCount) => throw new NotImplementedException();
    public static int[] Parse(string pages, int pageCount, bool allowAll) => throw new NotImplementedException();
}
