namespace Belsarel.Rentalor.Core;

/// <summary>Page numbers stamped at the bottom centre of every composed page, the first page getting Start.</summary>
public sealed record PdfStudioNumbering(int Start = 1);
