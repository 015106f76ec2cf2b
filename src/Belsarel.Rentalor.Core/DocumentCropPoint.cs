/*
 * One corner point of a document crop, in double coordinates.
 */
namespace Belsarel.Rentalor.Core;

public sealed record DocumentCropPoint(double X, double Y);
