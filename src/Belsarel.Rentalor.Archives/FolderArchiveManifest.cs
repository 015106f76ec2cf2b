using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Archives;

/// <summary>A scanned folder: its full path and every entry under it, the root's own entry first.</summary>
public sealed record FolderArchiveManifest(string RootPath, IReadOnlyList<FolderArchiveEntry> Entries)
{
    /// <summary>Refuses a name the archive could not hold safely; the rules are those of the 7z worker.</summary>
    public static void ValidateName(string name)
    {
        try { if (name.Contains('\\') || SevenZipWorker.ValidateRelativeName(name) != name) throw new InvalidDataException(); }
        catch (InvalidDataException) { throw new UserOperationException("Nem biztonságos vagy fenntartott név a mappában: " + name); }
    }
}
