namespace Belsarel.Rentalor.FileAnalysis;

/// <summary>
/// Declares no members, so only unnamed values exist, 0 being the default.
/// </summary>
public enum AnalysisIssueKind { }
