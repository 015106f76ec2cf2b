namespace Belsarel.Rentalor.Core;

public sealed class ExpectedMediaFile
{
    public static ExpectedMediaFile? Capture(string path, string pathTooLongMessage) => throw new NotImplementedException();
    public long Length => throw new NotImplementedException();
    public FileStream? OpenVerifiedRead(string changedMessage, string unavailableMessage) => throw new NotImplementedException();
    public void VerifyOpened(FileStream stream, string changedMessage, string unavailableMessage) => throw new NotImplementedException();
}
