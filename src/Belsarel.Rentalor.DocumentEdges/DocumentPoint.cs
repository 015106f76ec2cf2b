/*
 * Immutable pair of double coordinates with value equality.
 */
namespace Belsarel.Rentalor.DocumentEdges;

public readonly record struct DocumentPoint(double X,double Y);
