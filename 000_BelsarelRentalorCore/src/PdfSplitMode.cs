namespace Belsarel.Rentalor.Core;

public enum PdfSplitMode { Ranges, EachPage, Pages = EachPage, EveryPage = EachPage }
