namespace Belsarel.Rentalor.FileRenaming;

public sealed record RenamePlan(RenameOptions Options, IReadOnlyList<RenamePreviewRow> Rows)
{
    /// <summary>Two rows lead to the same new name; Windows names compare case-insensitively.</summary>
    public bool HasConflicts => Rows.Where(row => row.NewFullPath is not null)
        .GroupBy(row => Path.GetFullPath(row.NewFullPath!), StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1);
}
