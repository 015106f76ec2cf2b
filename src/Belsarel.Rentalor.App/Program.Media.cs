using System.Globalization;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Media;

namespace Belsarel.Rentalor.App;

internal static partial class Program
{
    // media-inspect <file> | media-preview-audio <file> <start s> <end s> | media-preview <file> <start s> <end s> <silent> <width> <height> <fps>
    // A preview is left in its temporary folder for the player; its path is printed.
    static partial void JoinMedia()
    {
        string ffmpeg = RuntimeComponentPaths.Current.FfmpegDirectory;
        Processors.Add(new FfmpegEngine(ffmpeg));
        Processors.Add(new FfmpegUnifiedGroupProcessor(ffmpeg));
        Processors.Add(new MediaVisualExtractionProcessor(ffmpeg));
        Processors.Add(new VideoAudioReplacementProcessor(ffmpeg));
        Verbs["media-inspect"] = async (a, t) => await new MediaInspectionService(ffmpeg).InspectAsync(a[0], t);
        Verbs["media-preview-audio"] = async (a, t) => await MediaPlaybackPreview.CreateAudioAsync(Path.GetFullPath(a[0]), MediaSeconds(a[1]), MediaSeconds(a[2]), t);
        Verbs["media-preview"] = async (a, t) => await MediaPlaybackPreview.CreateAsync(Path.GetFullPath(a[0]), MediaSeconds(a[1]), MediaSeconds(a[2]),
            bool.Parse(a[3]), int.Parse(a[4], CultureInfo.InvariantCulture), int.Parse(a[5], CultureInfo.InvariantCulture), int.Parse(a[6], CultureInfo.InvariantCulture), t);
    }

    private static double MediaSeconds(string value) => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
}
