namespace Belsarel.Rentalor.Core;

/// <summary>
/// A note drawn onto the page as it is shown (after rotation and crop): position and size in points from the
/// top-left corner. With text it is a yellow note box; without text a translucent highlight.
/// </summary>
public sealed record PdfStudioAnnotation(double Left, double Top, double Width, double Height, string? Text = null);
