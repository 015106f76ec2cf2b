using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Rendering;

internal static class RedactionWorkspace
{
    public static void Create(string path) => throw new NotImplementedException();
}
