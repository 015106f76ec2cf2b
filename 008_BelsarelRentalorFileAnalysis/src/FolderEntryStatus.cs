namespace Belsarel.Rentalor.FileAnalysis;

/// <summary>How one relative path compares between the two trees; LeftOnly and RightOnly leave the other side's length null.</summary>
public enum FolderEntryStatus { Identical, Different, LeftOnly, RightOnly }
