using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.FileRenaming;

public static class RenamePlanner
{
    public static IReadOnlyList<string> NameErrors(string fileName) => throw new NotImplementedException();
}
