/*
 * One frame placed by CollageLayout: source index, canvas position, size, rotation and caption
 * flag.
 */
namespace Belsarel.Rentalor.Core;

public sealed record CollageFrame(int SourceIndex, double Left, double Top, double Width, double Height, double RotationDegrees, bool CaptionBelow);
