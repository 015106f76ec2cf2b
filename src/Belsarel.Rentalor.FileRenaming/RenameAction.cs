namespace Belsarel.Rentalor.FileRenaming;

/// <summary>
/// Unchanged is 0 and the default; the planner uses it when the old and new paths match ordinally.
/// </summary>
public enum RenameAction { Unchanged, Rename }
