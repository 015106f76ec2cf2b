using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.FileAnalysis;

public enum FolderEntryStatus { Identical, Different, LeftOnly, RightOnly, TypeMismatch }
