using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Rendering;

/// <summary>The private work folder of one content-edit run, under a fresh name that no earlier run used.</summary>
internal static class RedactionWorkspace
{
    public static void Create(string path)
    {
        if (Directory.Exists(path) || File.Exists(path)) throw new UserOperationException("A PDF munkamappája már létezik.");
        Directory.CreateDirectory(path);
    }
}
