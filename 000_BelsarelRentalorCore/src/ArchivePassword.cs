namespace Belsarel.Rentalor.Core;

public sealed class ArchivePassword
{
    public byte[] Encode() => throw new NotImplementedException();
}
