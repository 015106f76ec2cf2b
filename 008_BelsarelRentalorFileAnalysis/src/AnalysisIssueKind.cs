using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.FileAnalysis;

public enum AnalysisIssueKind { AccessDenied, PathTooLong, ReparsePoint, IoError, LimitReached }
