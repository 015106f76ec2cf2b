namespace Belsarel.Rentalor.Core;

public sealed record PdfContentObject(PdfContentObjectReference Reference, double Left, double Top, double Width, double Height, string Text, string FontName, double FontSize, bool CanReplaceText, bool CanMove, bool CanDelete, string Restriction);
