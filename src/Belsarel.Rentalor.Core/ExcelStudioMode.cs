/*
 * Selects whether an Excel studio plan works on a workbook or a PDF table.
 */
namespace Belsarel.Rentalor.Core;

public enum ExcelStudioMode { Workbook, PdfTable }
