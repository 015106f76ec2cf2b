namespace Belsarel.Rentalor.Core;

public enum PdfContentObjectKind { Text = 1, Path = 2, Image = 3, Shading = 4, Form = 5 }
