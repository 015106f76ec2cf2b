namespace Belsarel.Rentalor.Core;

public sealed record ArchiveOptions
{
    public ArchiveCompression Compression { get; init; }
    // A password never comes from options JSON: the start reads it from standard input.
    [System.Text.Json.Serialization.JsonIgnore]
    public ArchivePassword? Password { get; init; }
}
