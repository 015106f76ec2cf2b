namespace Belsarel.Rentalor.FileRenaming;

/// <summary>
/// Locations pairs each file's original and target paths with its current path.
/// </summary>
public sealed record RenameExecutionResult(bool Succeeded, bool Cancelled, bool RolledBack, bool RecoveryRequired, string JournalPath, IReadOnlyList<RenameLocation> Locations, string Message);
