/*
 * Turns a URL and a time range into a checked clip file. The request is validated, the media is
 * downloaded into a randomly named work folder beside the output, and the source is inspected. The
 * range is then cut, the cut is inspected, and only after both checks pass is it moved to the
 * output path. One VerifiedFfmpegRuntime, opened per call, serves both inspections and the cut.
 * Removal of the work folder is attempted in a finally block whether the call completes or throws.
 */
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Media;
using Belsarel.Rentalor.OnlineMedia;

namespace Belsarel.Rentalor.OnlineClip;

/// <summary>
/// Downloads one format that carries both video and audio with yt-dlp, then cuts and re-encodes the requested range
/// with FFmpeg ("video.trim") into the target container.
/// </summary>
public sealed class OnlineClipService
{
    private readonly YtDlpEngine downloader;
    private readonly FfmpegEngine converter;
    private readonly MediaInspectionService inspector;
    private readonly string ffmpegDirectory;

    public OnlineClipService(string ytDlpExecutable, string ffmpegDirectory, string? denoPath = null)
    {
        downloader = new YtDlpEngine(ytDlpExecutable, denoPath);
        this.ffmpegDirectory = Path.GetFullPath(ffmpegDirectory);
        converter = new FfmpegEngine(this.ffmpegDirectory);
        inspector = new MediaInspectionService(this.ffmpegDirectory);
    }

    public async Task<OnlineClipResult> ConvertAsync(OnlineClipRequest request, string outputPath, IProgress<double>? progress = null, CancellationToken token = default)
    {
        var format = Validate(request);
        token.ThrowIfCancellationRequested();
        // The extension must match TargetExtension ignoring case, so clip.MP4 passes for mp4,
        // while clip.mkv or a relative path is refused.
        if (!Path.IsPathFullyQualified(outputPath) || !Path.GetExtension(outputPath).Equals("." + request.TargetExtension, StringComparison.OrdinalIgnoreCase))
            throw new UserOperationException("Teljes kimeneti útvonal és a kiválasztott kiterjesztés szükséges.");
        var output = Path.GetFullPath(outputPath);
        var parent = Path.GetDirectoryName(output)!;
        if (!Directory.Exists(parent)) throw new UserOperationException("A kimeneti mappa nem létezik.");
        // An existing file or folder is not replaced; the move below also refuses an output that
        // appears in the meantime.
        if (File.Exists(output) || Directory.Exists(output)) throw new UserOperationException("A kimenet már létezik; nem írjuk felül.");
        // Declared outside the try, so the runtime is still held while the finally block cleans
        // up.
        using var runtime = new VerifiedFfmpegRuntime(ffmpegDirectory, token);
        // The work directory sits beside the output so the final move stays on one volume.
        var directory = Path.Combine(parent, ".rentalor-online-clip-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // Download fills 0–40 of progress and the cut 40–95.
            var source = Path.Combine(directory, "source." + request.SourceExtension);
            // RequireVideoAndAudio keeps the download to a combined format; a reported 50 becomes
            // 20 overall.
            await downloader.DownloadAsync(request.Url, source, new OnlineMedia.OnlineDownloadOptions(request.FormatId, RequireVideoAndAudio: true),
                new Forward(value => progress?.Report(value * .4)), token).ConfigureAwait(false);
            var input = await inspector.InspectVerifiedAsync(source, runtime, token).ConfigureAwait(false);
            // The pattern reads as (not > 0) or (> 86400), so a missing, zero or negative duration
            // is refused, as well as one over 24 hours.
            if (!input.HasVideo || !input.HasAudio || input.DurationSeconds is not > 0 or > 86400)
                throw new UserOperationException("Hangot is tartalmazó, legfeljebb 24 órás videó szükséges.");
            // Validate guarantees a positive length, e.g. 12.5 to 20 s gives 7.5 s.
            var length = request.EndSeconds - request.StartSeconds;
            var candidate = Path.Combine(directory, "clip." + request.TargetExtension);
            // The cut's 0–100 maps to 40–95, so a reported 100 becomes 95.
            await converter.ProcessVerifiedAsync("video.trim", source, candidate,
                new MediaOptions { Format = format, StartSeconds = request.StartSeconds, DurationSeconds = length, VideoBitrateKbps = request.VideoBitrateKbps, AudioBitrateKbps = request.AudioBitrateKbps },
                value => progress?.Report(40 + value * .55), token, runtime).ConfigureAwait(false);
            var result = await inspector.InspectVerifiedAsync(candidate, runtime, token).ConfigureAwait(false);
            // The cut may differ from the requested length by at most 0.3 s, so a request for 7.5
            // s accepts 7.2 to 7.8 s.
            if (!result.HasVideo || !result.HasAudio || result.DurationSeconds is not > 0 || Math.Abs(result.DurationSeconds.Value - length) > .3)
                throw new UserOperationException("A kivágott részlet sávjainak vagy időtartamának ellenőrzése sikertelen.");
            progress?.Report(99);
            token.ThrowIfCancellationRequested();
            File.Move(candidate, output, false);
            progress?.Report(100);
            // Reports the measured duration of the cut, not the requested length.
            return new OnlineClipResult(output, result.FileSizeBytes, result.DurationSeconds.Value);
        }
        finally { await TemporaryDirectoryCleanup.TryDeleteAsync(directory, parent, ".rentalor-online-clip-").ConfigureAwait(false); }
    }

    /// <summary>
    /// Checks the URL, the format id (1–64 of [A-Za-z0-9._-]), the downloadable video extensions and the clip range, and
    /// maps the target extension to a video container. FFmpeg checks the bitrates and that the range lies in the video.
    /// </summary>
    private static MediaFormat Validate(OnlineClipRequest request)
    {
        YtDlpEngine.ValidateUrl(request.Url);
        // Format ids allow only ASCII letters, digits, '-', '.' and '_', so a combined id such as
        // 137+140 is refused, as are NaN or infinite bounds, a negative start and an end not after
        // the start.
        if (request.FormatId.Length is < 1 or > 64 || request.FormatId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_'))
            || request.SourceExtension is not ("mp4" or "webm")
            || !double.IsFinite(request.StartSeconds) || !double.IsFinite(request.EndSeconds) || request.StartSeconds < 0 || request.EndSeconds <= request.StartSeconds)
            throw new UserOperationException("Érvénytelen forrásvideó vagy részlethatár.");
        return request.TargetExtension switch
        {
            "mp4" => MediaFormat.Mp4, "mov" => MediaFormat.Mov, "mkv" => MediaFormat.Mkv, "webm" => MediaFormat.Webm,
            _ => throw new UserOperationException("MP4, MOV, MKV vagy WebM kimenetet válassz.")
        };
    }

    /// <summary>
    /// Adapts a lambda to IProgress&lt;double&gt; for DownloadAsync; the cut takes its callback as
    /// a plain delegate.
    /// </summary>
    private sealed class Forward(Action<double> action) : IProgress<double> { public void Report(double value) => action(value); }
}
