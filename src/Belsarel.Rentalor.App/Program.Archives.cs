using Belsarel.Rentalor.Archives;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.App;

internal static partial class Program
{
    static partial void JoinArchives()
    {
        Processors.Add(new ZipArchiveProcessor());
        Processors.Add(new SevenZipArchiveProcessor(Self, RuntimeComponentPaths.Current.SevenZipExecutablePath));
        Workers["--7z-worker"] = SevenZipWorker.Run;
        Verbs["folder-scan"] = async (args, token) => await new FolderArchiveScanService().ScanAsync(Path.GetFullPath(args[0]), null, token);
    }
}
