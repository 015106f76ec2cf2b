namespace Belsarel.Rentalor.FileRenaming;

/// <summary>
/// Where a file started, where it should go, and where it is now.
/// </summary>
public sealed record RenameLocation(string OriginalPath, string TargetPath, string CurrentPath);
