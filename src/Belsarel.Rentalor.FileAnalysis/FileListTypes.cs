/*
 * Immutable records describing a file listing: per-file entries plus the issues collected while
 * producing it.
 */
namespace Belsarel.Rentalor.FileAnalysis;

public sealed record FileListEntry(
    string Root,
    string RelativePath,
    string FullPath,
    long Length,
    DateTime LastWriteTimeUtc);

public sealed record FileListReport(
    IReadOnlyList<FileListEntry> Files,
    IReadOnlyList<AnalysisIssue> Issues)
{
    public bool IsComplete => Issues.Count == 0;
}
