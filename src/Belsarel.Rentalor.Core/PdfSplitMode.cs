namespace Belsarel.Rentalor.Core;

/// <summary>How pdf.split groups the pages: one file per page, or one file per range listed in PdfOptions.Pages.</summary>
public enum PdfSplitMode { EveryPage, Ranges }
