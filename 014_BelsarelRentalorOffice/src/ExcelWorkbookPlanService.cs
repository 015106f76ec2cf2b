using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Office;

internal static class ExcelWorkbookPlanService
{
    public static byte[] Apply(byte[] workbook, ExcelStudioPlan plan, CancellationToken token) => throw new NotImplementedException();
}
