/*
 * One table row of nullable cell texts, as held in ExcelStudioPlan.EditedRows.
 */
namespace Belsarel.Rentalor.Core;

public sealed record ExcelCellRow(IReadOnlyList<string?> Cells);
