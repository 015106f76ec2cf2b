/*
 * Holds scan limits, per-path problem records and running progress counts; Validate rejects any
 * limit outside its allowed range.
 */
using System;

namespace Belsarel.Rentalor.FileAnalysis;

public sealed record AnalysisOptions {
    public int MaximumEntries { get; init; } = 10_000;

    public int MaximumDepth { get; init; } = 64;

    public long MaximumHashedBytes { get; init; } = 100L * 1024 * 1024 * 1024;

    internal void Validate() {
        // Each default is also the upper bound, so options can only tighten limits; for example, a
        // MaximumDepth of 0 or 65 throws.
        if (this.MaximumEntries is < 1 or > 10_000 ||
            this.MaximumDepth is < 1 or > 64 ||
            this.MaximumHashedBytes is < 1 or > 100L * 1024 * 1024 * 1024) {
            throw new ArgumentOutOfRangeException(nameof(AnalysisOptions));
        }
    }
}

public sealed record AnalysisIssue(
    string Path,
    AnalysisIssueKind Kind,
    bool IsDirectory);

public sealed record AnalysisProgress(
    int EnumeratedEntries,
    int HashedFiles,
    long HashedBytes);
