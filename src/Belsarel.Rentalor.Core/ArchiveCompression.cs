/*
 * Compression level choices that ArchiveOptions.Compression carries into an archive run.
 */
namespace Belsarel.Rentalor.Core;

public enum ArchiveCompression { Optimal, Fast, Maximum }
