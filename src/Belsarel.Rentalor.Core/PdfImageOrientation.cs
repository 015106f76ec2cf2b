namespace Belsarel.Rentalor.Core;

public enum PdfImageOrientation { Auto, Portrait, Landscape }
