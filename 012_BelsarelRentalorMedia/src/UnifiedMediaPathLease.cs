using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Media;

/// <summary>
/// Holds a path of the join job for as long as the job needs it. A file is held open for reading, shared only with
/// readers, so it cannot be written, replaced or removed meanwhile; <see cref="Stream"/> gives its length. With
/// <c>pinContent</c> the path is a folder the job works in (the output folder or its staging folder), which must be
/// a real folder, not a link.
/// </summary>
internal sealed class UnifiedMediaPathLease : IDisposable
{
    private readonly FileStream? stream;

    public UnifiedMediaPathLease(string path, bool pinContent)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || pinContent != ((attributes & FileAttributes.Directory) != 0))
                throw new UserOperationException(pinContent ? "Létező, közvetlen helyi mappa szükséges." : "Csak közvetlen helyi médiafájl választható.");
            if (!pinContent) stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UserOperationException("A fájl vagy mappa nem érhető el: " + Path.GetFileName(path));
        }
    }

    public FileStream Stream => stream ?? throw new InvalidOperationException("A mappához nem tartozik fájl.");

    public void Dispose() => stream?.Dispose();
}
