/*
 * Page orientation choices for Excel studio output.
 */
namespace Belsarel.Rentalor.Core;

public enum ExcelPageOrientation { Portrait, Landscape }
