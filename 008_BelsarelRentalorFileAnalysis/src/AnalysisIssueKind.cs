namespace Belsarel.Rentalor.FileAnalysis;

/// <summary>Why an entry is missing from a report: it could not be read, or an AnalysisOptions limit stopped the walk.</summary>
public enum AnalysisIssueKind { AccessDenied, IoError, LimitReached }
