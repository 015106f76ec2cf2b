/*
 * Result of a document job: the number of outputs it produced.
 */
namespace Belsarel.Rentalor.Core;

public sealed record DocumentResult(int OutputCount);
