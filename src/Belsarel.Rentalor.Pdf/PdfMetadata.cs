using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Pdf;

/// <summary>
/// The four PDF document information fields, each of which may be null.
/// </summary>
public sealed record PdfMetadata(string? Title, string? Author, string? Subject, string? Keywords);
