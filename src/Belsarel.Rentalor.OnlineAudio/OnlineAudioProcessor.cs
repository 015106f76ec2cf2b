/*
 * Exposes the audio conversion service through the generic online-media processor contract. It
 * accepts only one tool id and rejects option sets that do not describe a standalone audio track
 * with a source extension and a bitrate. Accepted jobs go to the service, and progress is relayed
 * through a small callback wrapper.
 */
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.OnlineAudio;

public sealed class OnlineAudioProcessor : IOnlineMediaProcessor
{
    private readonly OnlineAudioService engine;
    /// <summary>
    /// Without an injected service, one is built from the current runtime component paths for
    /// yt-dlp, ffmpeg and Deno.
    /// </summary>
    public OnlineAudioProcessor(OnlineAudioService? service = null) => engine = service ?? new(RuntimeComponentPaths.Current.YtDlpExecutablePath, RuntimeComponentPaths.Current.FfmpegDirectory, RuntimeComponentPaths.Current.DenoExecutablePath);
    public bool CanProcess(string toolId) => toolId == "online.audio_convert";
    public async Task ProcessAsync(string toolId, string url, string temporaryOutput, OnlineJobOptions options, Action<double> progress, CancellationToken token)
    {
        // Rejects video, combined-stream and separate audio-URL or audio-format jobs; the null
        // check on AudioBitrateKbps is what makes the .Value below safe.
        if (!CanProcess(toolId) || !options.AudioOnly || options.VideoOnly || options.RequireVideoAndAudio || options.SourceExtension is null || options.AudioBitrateKbps is null || options.AudioUrl is not null || options.AudioFormatId is not null) throw new UserOperationException("Önálló hangsáv és hangkonverziós beállítások szükségesek.");
        _ = await engine.ConvertAsync(new(url, options.FormatId, options.SourceExtension, options.Extension, options.AudioBitrateKbps.Value), temporaryOutput, new Forward(progress), token).ConfigureAwait(false);
    }

    private sealed class Forward(Action<double> callback) : IProgress<double> { public void Report(double value) => callback(value); }
}
