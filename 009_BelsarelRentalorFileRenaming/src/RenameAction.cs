using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.FileRenaming;

public enum RenameAction { Unchanged, Rename, Skip }
