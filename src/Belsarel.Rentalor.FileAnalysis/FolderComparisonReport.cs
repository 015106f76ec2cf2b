/*
 * Immutable result of comparing two folder roots: per-entry outcomes plus the issues met.
 */
namespace Belsarel.Rentalor.FileAnalysis;

public sealed record FolderComparisonReport(
    string LeftRoot,
    string RightRoot,
    IReadOnlyList<FolderComparisonEntry> Entries,
    IReadOnlyList<AnalysisIssue> Issues)
{
    public bool IsComplete => Issues.Count == 0;

    /// <summary>
    /// No issues and zero entries yields true, since All is true for an empty list.
    /// </summary>
    public bool AreIdentical => IsComplete && Entries.All(static entry => entry.Status == FolderEntryStatus.Identical);
}
