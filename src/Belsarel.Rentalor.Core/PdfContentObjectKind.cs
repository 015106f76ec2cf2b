namespace Belsarel.Rentalor.Core;

/// <summary>The kind of an editable page object, with PDFium's page-object type numbers.</summary>
public enum PdfContentObjectKind { Text = 1, Image = 3 }
