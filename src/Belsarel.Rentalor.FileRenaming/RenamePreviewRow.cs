/*
 * One preview line: source, target, action, snapshot and blocking errors.
 */
namespace Belsarel.Rentalor.FileRenaming;

public sealed record RenamePreviewRow(string OldFullPath, string? NewFullPath, RenameAction Action, FileSnapshot? Snapshot, IReadOnlyList<string> Errors);
