/*
 * Checks that a job targets the online.clip tool with a complete clip setup, then builds an
 * OnlineClipRequest from the job options and awaits OnlineClipService.ConvertAsync, passing
 * progress through an IProgress adapter.
 */
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.OnlineClip;

public sealed class OnlineClipProcessor : IOnlineMediaProcessor
{
    private readonly OnlineClipService engine;
    /// <summary>
    /// Without an injected service, one is built from the current runtime yt-dlp, ffmpeg and Deno
    /// paths.
    /// </summary>
    public OnlineClipProcessor(OnlineClipService? service = null)
        => engine = service ?? new OnlineClipService(RuntimeComponentPaths.Current.YtDlpExecutablePath, RuntimeComponentPaths.Current.FfmpegDirectory, RuntimeComponentPaths.Current.DenoExecutablePath);
    public bool CanProcess(string toolId) => toolId == "online.clip";
    public async Task ProcessAsync(string toolId, string url, string temporaryOutput, OnlineJobOptions options, Action<double> progress, CancellationToken token)
    {
        // Throws a UserOperationException for a mismatched tool, an audio-only or video-only job,
        // a separate audio stream, or any missing extension, clip bound or bitrate.
        if (!CanProcess(toolId) || !options.RequireVideoAndAudio || options.AudioOnly || options.VideoOnly
            || options.SourceExtension is null || !options.ClipStartSeconds.HasValue || !options.ClipEndSeconds.HasValue
            || !options.VideoBitrateKbps.HasValue || !options.AudioBitrateKbps.HasValue
            || options.AudioUrl is not null || options.AudioFormatId is not null)
            throw new UserOperationException("Hangot is tartalmazó videó és részletbeállítások szükségesek.");
        await engine.ConvertAsync(new OnlineClipRequest(url, options.FormatId, options.SourceExtension, options.Extension,
            options.ClipStartSeconds.Value, options.ClipEndSeconds.Value, options.VideoBitrateKbps.Value,
            options.AudioBitrateKbps.Value), temporaryOutput, new Forward(progress), token).ConfigureAwait(false);
    }
    /// <summary>
    /// Adapts the plain callback to IProgress.
    /// </summary>
    private sealed class Forward(Action<double> callback) : IProgress<double> { public void Report(double value) => callback(value); }
}
