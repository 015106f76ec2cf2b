/*
 * Holds one path's comparison status, with an optional length for each side.
 */
namespace Belsarel.Rentalor.FileAnalysis;

public sealed record FolderComparisonEntry(
    string RelativePath,
    FolderEntryStatus Status,
    bool IsDirectory,
    long? LeftLength,
    long? RightLength);
