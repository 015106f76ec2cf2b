/*
 * Holds duplicate-detection results: each group lists files under one length and SHA-256 value,
 * and a report adds issues and a scanned-file count.
 */
using System.Collections.Generic;

namespace Belsarel.Rentalor.FileAnalysis;

public sealed record AnalyzedFile(
    string Root,
    string RelativePath,
    string FullPath,
    long Length);

public sealed record DuplicateGroup(
    long Length,
    string Sha256,
    IReadOnlyList<AnalyzedFile> Files);

public sealed record DuplicateReport(
    IReadOnlyList<DuplicateGroup> Groups,
    IReadOnlyList<AnalysisIssue> Issues,
    int ScannedFiles) {
    /// <summary>
    /// Any recorded issue marks the report incomplete.
    /// </summary>
    public bool IsComplete => this.Issues.Count == 0;
}
