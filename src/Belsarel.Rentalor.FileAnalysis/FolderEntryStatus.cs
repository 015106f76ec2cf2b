namespace Belsarel.Rentalor.FileAnalysis;

/// <summary>
/// Identical is the only member and also the default value 0.
/// </summary>
public enum FolderEntryStatus { Identical }
