namespace Belsarel.Rentalor.Core;

/// <summary>
/// A snapshot of a chosen media file (full path, length, last write time). The file is later opened for reading,
/// shared only with readers, and the open handle is compared with the snapshot, so a file that was replaced or
/// changed in between is refused instead of being read.
/// </summary>
public sealed class ExpectedMediaFile
{
    private readonly string path;
    private readonly DateTime lastWriteUtc;

    private ExpectedMediaFile(string path, long length, DateTime lastWriteUtc)
    {
        this.path = path;
        Length = length;
        this.lastWriteUtc = lastWriteUtc;
    }

    public long Length { get; }

    public static ExpectedMediaFile? Capture(string path, string pathTooLongMessage)
    {
        try
        {
            var info = new FileInfo(Path.GetFullPath(path));
            if (!info.Exists)
                throw new UserOperationException(DisplayText.PathOperationUnavailable());
            return new ExpectedMediaFile(info.FullName, info.Length, info.LastWriteTimeUtc);
        }
        catch (PathTooLongException) { throw new UserOperationException(pathTooLongMessage); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new UserOperationException(DisplayText.PathOperationUnavailable());
        }
    }

    public FileStream? OpenVerifiedRead(string changedMessage, string unavailableMessage)
    {
        FileStream stream;
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (FileNotFoundException) { throw new UserOperationException(changedMessage); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UserOperationException(unavailableMessage);
        }
        try
        {
            VerifyOpened(stream, changedMessage, unavailableMessage);
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public void VerifyOpened(FileStream stream, string changedMessage, string unavailableMessage)
    {
        ArgumentNullException.ThrowIfNull(stream);
        try
        {
            // The handle must be the captured file: same path, same length, and not written since the snapshot.
            var info = new FileInfo(path);
            if (!string.Equals(Path.GetFullPath(stream.Name), path, StringComparison.Ordinal) || stream.Length != Length
                || !info.Exists || info.Length != Length || info.LastWriteTimeUtc != lastWriteUtc)
                throw new UserOperationException(changedMessage);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UserOperationException(unavailableMessage);
        }
    }
}
