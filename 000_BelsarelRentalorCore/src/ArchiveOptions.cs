namespace Belsarel.Rentalor.Core;

public sealed record ArchiveOptions
{
    public ArchiveCompression Compression { get; init; }
    public ArchivePassword? Password { get; init; }
}
