using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.FileRenaming;

public sealed record RenamePlan(RenameOptions Options, IReadOnlyList<RenamePreviewRow> Rows)
{
    public bool HasConflicts => throw new NotImplementedException();
}
