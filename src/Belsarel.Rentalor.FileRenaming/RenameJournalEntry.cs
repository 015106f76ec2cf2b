namespace Belsarel.Rentalor.FileRenaming;

/// <summary>
/// One journalled move: original, target and temporary paths plus the preview snapshot.
/// </summary>
public sealed record RenameJournalEntry(string OriginalPath, string TargetPath, string TemporaryPath, FileSnapshot Snapshot);
