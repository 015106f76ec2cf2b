using System.Text.Json;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Media;
using Belsarel.Rentalor.OnlineAudio;
using Belsarel.Rentalor.OnlineClip;
using Belsarel.Rentalor.OnlineComposition;
using Belsarel.Rentalor.OnlineMedia;
using MediaDownloadOptions = Belsarel.Rentalor.Media.OnlineDownloadOptions;
using EngineDownloadOptions = Belsarel.Rentalor.OnlineMedia.OnlineDownloadOptions;

namespace Belsarel.Rentalor.App;

internal static partial class Program
{
    // online-inspect <url> | online-download <url> <output> [options json] | online-compose <output> <request json>
    // online-media-inspect <url> | online-media-download <url> <folder> <name> [options json]
    static partial void JoinOnline()
    {
        var paths = RuntimeComponentPaths.Current;
        Processors.Add(new OnlineAudioProcessor());
        Processors.Add(new OnlineClipProcessor());
        Verbs["online-inspect"] = async (a, t) => await new YtDlpEngine(paths.YtDlpExecutablePath, paths.DenoExecutablePath).InspectAsync(a[0], t);
        Verbs["online-download"] = async (a, t) => await new YtDlpEngine(paths.YtDlpExecutablePath, paths.DenoExecutablePath)
            .DownloadAsync(a[0], Path.GetFullPath(a[1]), a.Length > 2 ? JsonSerializer.Deserialize<EngineDownloadOptions>(a[2], Json)! : new(), new OnlineProgress(), t);
        Verbs["online-compose"] = async (a, t) => await new OnlineCompositionService(paths.YtDlpExecutablePath, paths.FfmpegDirectory, paths.DenoExecutablePath)
            .ComposeAsync(JsonSerializer.Deserialize<OnlineCompositionRequest>(a[1], Json)!, Path.GetFullPath(a[0]), new OnlineProgress(), t);
        Verbs["online-media-inspect"] = async (a, t) => await new OnlineMediaService().InspectAsync(a[0], t);
        Verbs["online-media-download"] = async (a, t) => await new OnlineMediaService()
            .DownloadAsync(a[0], Path.GetFullPath(a[1]), a[2], a.Length > 3 ? JsonSerializer.Deserialize<MediaDownloadOptions>(a[3], Json)! : new(), new OnlineProgress(), t);
    }

    /// <summary>Prints progress to standard error, as the tools do.</summary>
    private sealed class OnlineProgress : IProgress<double> { public void Report(double value) => Console.Error.WriteLine($"{value:0.#}%"); }
}
