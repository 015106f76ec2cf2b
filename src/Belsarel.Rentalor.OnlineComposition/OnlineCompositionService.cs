/*
 * Builds one media file from a video-only format and an audio-only format picked from the metadata
 * of one or two online sources, without re-encoding. ComposeAsync checks the request and output
 * path, reads metadata, picks the two formats and downloads them one after the other into a hidden
 * folder beside the output. Both downloads share a 1 GiB budget, and the audio download gets only
 * what the video left. ffprobe (Inspect) then checks the real streams, ffmpeg copies them into the
 * chosen container, a second probe checks the result, and the file is moved into place. The
 * temporary folder is removed in every case.
 */
using System.Text.Json;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;
using Belsarel.Rentalor.OnlineMedia;

namespace Belsarel.Rentalor.OnlineComposition;

/// <summary>
/// Each name, lowercased, is the required output extension. For Mp4 and Webm it is also the ffmpeg
/// output format name.
/// </summary>
public enum CompositionContainer { Mp4, Webm, Mkv }
/// <summary>
/// downloaderRunner replaces only the process runner used by yt-dlp. ffprobe and ffmpeg always go
/// through nativeRunner.
/// </summary>
public sealed class OnlineCompositionService(string ytDlpExecutablePath, string ffmpegDirectory,
    string? denoPath = null, Func<ProcessRequest, CancellationToken, Task<ProcessResult>>? downloaderRunner = null) {
    /// <summary>
    /// 1024³ = 1,073,741,824 bytes. This is the combined limit for both downloads and also the cap
    /// on the merged output.
    /// </summary>
    public const long MaximumCombinedBytes = 1024L * 1024 * 1024;
    private readonly string ytDlp = Path.GetFullPath(ytDlpExecutablePath);
    private readonly string? deno = denoPath;
    private readonly string ffmpegDirectory = Path.GetFullPath(ffmpegDirectory);
    /// <summary>
    /// The executable names are fixed, so ffmpegDirectory must contain ffmpeg.exe and ffprobe.exe
    /// directly.
    /// </summary>
    private readonly string ffmpeg = Path.Combine(Path.GetFullPath(ffmpegDirectory), "ffmpeg.exe");
    private readonly string ffprobe = Path.Combine(Path.GetFullPath(ffmpegDirectory), "ffprobe.exe");
    private readonly Func<ProcessRequest, CancellationToken, Task<ProcessResult>> downloadRunner = downloaderRunner ?? new ProcessRunner().RunAsync;
    private readonly ProcessRunner nativeRunner = new();

    /// <summary>
    /// Creates an engine whose every run is capped at budget bytes. ComposeAsync uses the full
    /// budget first, then only the bytes left after the video download.
    /// </summary>
    private YtDlpEngine Downloader(long budget) => new(ytDlp, (request, token) => {
        var arguments = request.Arguments.ToArray();
        // The size flag must already be in the engine's arguments. Only its value is replaced, so
        // a missing flag fails the run instead of downloading with no limit.
        var sizing = Array.IndexOf(arguments, "--max-filesize");
        if (sizing < 0 || sizing + 1 == arguments.Length) {
            throw new InvalidOperationException("A letöltő méretkorlátja hiányzik.");
        }
        // Invariant culture keeps the number free of group separators, e.g. 524288000 rather than
        // a formatted form.
        arguments[sizing + 1] = budget.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return downloadRunner(request with {
            Arguments = arguments,
            StandardOutputLine = line => {
                // Any output line that parses as a plain integer above budget aborts, before the
                // caller's own line handler sees it. Other lines pass through unchanged.
                if (long.TryParse(line, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var exact) && exact > budget) {
                    throw new UserOperationException("A két sáv együtt meghaladja az 1 GiB letöltési keretet.");
                }
                request.StandardOutputLine?.Invoke(line);
            }
        }, token);
    }, deno);
    /// <summary>
    /// Maps an extension to a forced ffmpeg demuxer, matched case-insensitively. Forcing the
    /// demuxer stops content sniffing from picking another format, and any other extension is
    /// rejected.
    /// </summary>
    private static string Demuxer(string extension) => extension.ToLowerInvariant() switch {
        ".mp4" or ".m4a" => "mov", ".mkv" or ".webm" => "matroska",
        ".mp3" => "mp3", ".wav" => "wav", ".ogg" or ".opus" => "ogg", ".flac" => "flac",
        _ => throw new UserOperationException("Nem támogatott sávtípus.")
    };
    /// <summary>
    /// Returns the first video and first audio stream of a local file. Any extra stream throws,
    /// including a second video or audio stream or a stream of another type. A side with no stream
    /// is returned as null.
    /// </summary>
    private async Task<(Track? Video, Track? Audio)> Inspect(string path, CancellationToken token) {
        // 268435456 is 256 MiB, the largest single allocation ffprobe may make.
        var arguments = new List<string> { "-v", "error", "-max_alloc", "268435456" };
        arguments.AddRange(InputOptions(path));
        arguments.AddRange(["-show_entries", "format=duration:stream=codec_type,codec_name,duration,width,height,channels,sample_rate", "-of", "json", path]);
        // JSON output over 64 KiB is treated as unreadable rather than parsed half-way.
        var result = await nativeRunner.RunAsync(new ProcessRequest(ffprobe, arguments, TimeSpan.FromSeconds(30), StandardOutputLimitBytes: 65536), token).ConfigureAwait(false);
        if (result.ExitCode != 0 || result.StandardOutputTruncated) {
            throw new UserOperationException("A letöltött sáv nem olvasható médiafájlként.");
        }
        using var document = JsonDocument.Parse(result.StandardOutput);
        var duration = ParseDuration(document.RootElement.GetProperty("format").GetProperty("duration"));
        Track? video = null; Track? audio = null;
        foreach (var stream in document.RootElement.GetProperty("streams").EnumerateArray()) {
            var type = stream.GetProperty("codec_type").GetString();
            var codec = stream.GetProperty("codec_name").GetString() ?? "";
            // A stream without its own duration uses the container duration. Both go through
            // ParseDuration's range check.
            var streamDuration = stream.TryGetProperty("duration", out var d) ? ParseDuration(d) : duration;
            if (type == "video" && video is null) {
                var width = stream.GetProperty("width").GetInt32();
                var height = stream.GetProperty("height").GetInt32();
                // The product is computed in long so large dimensions cannot overflow. For
                // example, 7680×4320 = 33,177,600 passes, while 8000×6000 = 48,000,000 is
                // rejected.
                if (width < 1 || height < 1 || (long)width * height > 40000000) {
                    throw new UserOperationException("Legfeljebb 40 megapixeles videósáv használható.");
                }
                video = new(codec, streamDuration, width, height, 0, 0);
            } else if (type == "audio" && audio is null) {
                var channels = stream.GetProperty("channels").GetInt32();
                // ffprobe's JSON gives sample_rate as a string, so it is parsed here instead of
                // read with GetInt32.
                var sampleRate = int.Parse(stream.GetProperty("sample_rate").GetString()!, System.Globalization.CultureInfo.InvariantCulture);
                audio = new(codec, streamDuration, 0, 0, channels, sampleRate);
            } else {
                throw new UserOperationException("Egyetlen videó- és egyetlen hangsáv kezelhető; további sávot nem dobunk el észrevétlenül.");
            }
        }
        return (video, audio);
    }
    private static IReadOnlyList<string> InputOptions(string path) {
        var demuxer = Demuxer(Path.GetExtension(path));
        // Only the file protocol is allowed, and probing is capped at 5,000,000 bytes, 5,000,000
        // µs and 2500 packets. The same options come before every ffprobe and ffmpeg input.
        var options = new List<string> { "-protocol_whitelist", "file", "-probesize", "5000000", "-analyzeduration", "5000000", "-max_probe_packets", "2500", "-f", demuxer };
        if (demuxer == "mov") {
            // Offline containers must never cause ffprobe/ffmpeg to follow a second file.
            options.AddRange(["-enable_drefs", "0", "-use_absolute_path", "0"]);
        }
        return options;
    }
    private static double ParseDuration(JsonElement value) {
        // Accepts only finite values in (0, 86400] seconds. A missing, non-numeric, zero or
        // negative duration fails, as does one over 24 hours.
        if (!double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var duration) || !double.IsFinite(duration) || duration <= 0 || duration > 86400) {
            throw new UserOperationException("A sávnak ismert, legfeljebb 24 órás időtartama legyen.");
        }
        return duration;
    }
    /// <summary>
    /// Exactly one format must carry the id. A video pick must be video-only and no taller than
    /// height, and an audio pick must be audio-only. A duplicated id fails rather than taking the
    /// first match.
    /// </summary>
    private static OnlineFormat Select(OnlineMediaInfo metadata, string id, bool video, int height) {
        var matches = metadata.Formats.Where(format => format.Id == id).ToArray();
        if (matches.Length != 1 || video && (!matches[0].VideoOnly || matches[0].Height > height) || !video && !matches[0].AudioOnly) {
            throw new UserOperationException("A kiválasztott önálló sáv nem szerepel egyértelműen a forrás kínálatában.");
        }
        return matches[0];
    }
    private static void CheckContainer(CompositionContainer container, Track video, Track audio) {
        // Lists the codec pairs each container accepts by stream copy. MP4 allows only h264 with
        // aac. WebM allows vp8 or vp9 with opus or vorbis. MKV allows the widest set.
        var supported = container switch {
            CompositionContainer.Mp4 => video.Codec == "h264" && audio.Codec == "aac",
            CompositionContainer.Webm => (video.Codec is "vp8" or "vp9") && audio.Codec is "opus" or "vorbis",
            CompositionContainer.Mkv => (video.Codec is "h264" or "vp8" or "vp9") && audio.Codec is "aac" or "opus" or "vorbis" or "mp3" or "flac",
            _ => false
        };
        if (!supported) {
            throw new UserOperationException("A választott konténer nem támogatja ezt a kodekpárt újrakódolás nélkül. Válasszon más sávokat vagy MKV-t.");
        }
    }
    public async Task<OnlineCompositionResult> ComposeAsync(OnlineCompositionRequest request, string outputPath,
        IProgress<double>? progress = null, CancellationToken token = default) {
        // Cancellation is checked first, so a cancelled token fails before any checks or I/O.
        token.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(request);
        var videoUrl = YtDlpEngine.ValidateUrl(request.VideoUrl);
        var audioUrl = YtDlpEngine.ValidateUrl(request.AudioUrl);
        // MaximumHeight must lie in 1–16384. An undefined numeric enum value is rejected before
        // its name is used as an extension.
        if (!Enum.IsDefined(request.Container) || !ValidId(request.VideoFormatId) || !ValidId(request.AudioFormatId) || request.MaximumHeight is < 1 or > 16384) {
            throw new UserOperationException("Pontos, támogatott sávazonosítók és érvényes kimeneti beállítások szükségesek.");
        }
        if (!Path.IsPathFullyQualified(outputPath)) throw new UserOperationException("Teljes kimeneti elérési út szükséges.");
        var output = Path.GetFullPath(outputPath);
        var parent = Path.GetDirectoryName(output)!;
        var suffix = "." + request.Container.ToString().ToLowerInvariant();
        // For example, Container Webm needs a path ending in .webm in any case. The path must also
        // not yet exist as a file or folder.
        if (!Path.GetExtension(output).Equals(suffix, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(parent) || File.Exists(output) || Directory.Exists(output)) {
            throw new UserOperationException("Új fájl szükséges létező mappában, a választott konténer kiterjesztésével.");
        }
        // Stays alive for the whole method, until ffmpeg and the final probe are done.
        using var _ = new VerifiedFfmpegRuntime(ffmpegDirectory, token);
        var initialDownloader = Downloader(MaximumCombinedBytes);
        var videoMetadata = await initialDownloader.InspectAsync(videoUrl, token).ConfigureAwait(false);
        // The same URL is inspected only once, and both picks use that one metadata object.
        var audioMetadata = audioUrl == videoUrl ? videoMetadata : await initialDownloader.InspectAsync(audioUrl, token).ConfigureAwait(false);
        var videoFormat = Select(videoMetadata, request.VideoFormatId, true, request.MaximumHeight);
        var audioFormat = Select(audioMetadata, request.AudioFormatId, false, request.MaximumHeight);
        // Subtracting instead of adding avoids overflow with large reported sizes. If either size
        // is unknown, only the later checks apply.
        if (videoFormat.FileSizeBytes is { } firstSize && audioFormat.FileSizeBytes is { } secondSize && firstSize > MaximumCombinedBytes - secondSize) {
            throw new UserOperationException("A felkínált sávok együtt meghaladják az 1 GiB korlátot.");
        }
        // The folder is created in the output's own directory with a unique GUID name. The final
        // File.Move then stays in the same directory tree.
        var directory = Path.Combine(parent, ".online-compose-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try {
            var videoPath = Path.Combine(directory, "video." + videoFormat.Extension);
            var audioPath = Path.Combine(directory, "audio." + audioFormat.Extension);
            var videoResult = await initialDownloader.DownloadInspectedAsync(videoUrl, videoPath,
                new OnlineDownloadOptions(request.VideoFormatId, request.MaximumHeight, false, true, false), videoMetadata,
                new InlineProgress(value => progress?.Report(Math.Clamp(value, 0, 100) * .4)), token).ConfigureAwait(false);
            // For example, a 700 MiB video leaves 324 MiB, which becomes the --max-filesize for
            // the audio run.
            var remaining = MaximumCombinedBytes - videoResult.Bytes;
            if (remaining <= 0 || audioFormat.FileSizeBytes is { } exact && exact > remaining) {
                throw new UserOperationException("Nem maradt hely a hangsávnak az 1 GiB keretben.");
            }
            var audioResult = await Downloader(remaining).DownloadInspectedAsync(audioUrl, audioPath,
                new OnlineDownloadOptions(request.AudioFormatId, 1080, true, false, false), audioMetadata,
                new InlineProgress(value => progress?.Report(40 + Math.Clamp(value, 0, 100) * .4)), token).ConfigureAwait(false);
            // This rechecks the bytes actually written, since the reported size may have been
            // missing or wrong.
            if (audioResult.Bytes > remaining) throw new UserOperationException("A két sáv túllépte az 1 GiB korlátot; nem készült kimenet.");
            // Hold write-blocking handles through FFmpeg; no inspect-then-open replacement window.
            using var videoInput = new FileStream(videoPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var audioInput = new FileStream(audioPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Each probe runs while the handle above is still held, so the file checked is the one
            // ffmpeg reads.
            var (videoInfo, extraAudio) = await Inspect(videoPath, token).ConfigureAwait(false);
            var (extraVideo, audio) = await Inspect(audioPath, token).ConfigureAwait(false);
            // The video file must hold a video stream with a positive width and no audio. The
            // audio file must hold audio and no video. The pre-download height limit is enforced
            // again against the real stream.
            if (videoInfo is not { Width: > 0 } readVideo || extraAudio is not null || audio is null || extraVideo is not null || videoInfo.Height > request.MaximumHeight) {
                throw new UserOperationException("A letöltött fájlok tényleges sávjai eltérnek a választott önálló videó- és hangtípustól.");
            }
            CheckContainer(request.Container, readVideo, audio);
            // For example, 120.0 s video and 120.3 s audio differ by 0.3 s and are rejected.
            if (Math.Abs(readVideo.Duration - audio.Duration) > .25) {
                throw new UserOperationException("A két sáv időtartama több mint negyed másodperccel eltér; nem vágjuk vagy nyújtjuk őket automatikusan.");
            }
            var merged = Path.Combine(directory, "merged" + suffix);
            var duration = Math.Max(readVideo.Duration, audio.Duration);
            // -n refuses to overwrite. -progress pipe:1 writes key=value lines to standard output,
            // which the handler below reads.
            var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-nostats", "-n", "-max_alloc", "268435456", "-progress", "pipe:1" };
            arguments.AddRange(InputOptions(videoPath));
            arguments.AddRange(["-i", videoPath]);
            arguments.AddRange(InputOptions(audioPath));
            arguments.AddRange(["-i", audioPath,
                "-map", "0:v:0", "-map", "1:a:0", "-c", "copy", "-map_metadata", "-1", "-map_chapters", "-1", "-sn", "-dn"]);
            if (request.Container == CompositionContainer.Mp4) arguments.AddRange(["-movflags", "+faststart"]);
            // "mkv" is not the ffmpeg muxer name, so it is mapped to matroska. mp4 and webm names
            // are used as they are.
            arguments.AddRange(["-f", request.Container == CompositionContainer.Mkv ? "matroska" : request.Container.ToString().ToLowerInvariant(), merged]);
            var lastProgress = 80;
            var mux = await nativeRunner.RunAsync(new ProcessRequest(ffmpeg, arguments, TimeSpan.FromMinutes(20), StandardOutputLimitBytes: 8192,
                StandardOutputLine: line => {
                    if (!line.StartsWith("out_time_us=", StringComparison.Ordinal) || !long.TryParse(line.AsSpan("out_time_us=".Length),
                        System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var micros)) return;
                    // Maps output time onto 80–95. For example, with duration 200 s,
                    // out_time_us=100000000 gives 80 + 15·100/200 = 87.5, truncated to 87.
                    var value = (int)Math.Clamp(80 + 15 * micros / 1000000.0 / duration, 80, 95);
                    // Only values above the last one are reported, so progress never moves
                    // backwards or repeats.
                    if (value > lastProgress) { lastProgress = value; progress?.Report(value); }
                }), token).ConfigureAwait(false);
            if (mux.ExitCode != 0 || !File.Exists(merged)) throw new UserOperationException("A két sáv nem csomagolható a választott konténerbe újrakódolás nélkül.");
            var bytes = new FileInfo(merged).Length;
            if (bytes <= 0 || bytes > MaximumCombinedBytes) throw new UserOperationException("Az összecsomagolt kimenet túllépi az 1 GiB korlátot.");
            var (mergedVideo, mergedAudio) = await Inspect(merged, token).ConfigureAwait(false);
            // The merged file must match the probed inputs in codec, size, channels and sample
            // rate. Both durations must be within 0.30 s of the longer input track.
            if (mergedVideo is null || mergedAudio is null || mergedVideo.Codec != readVideo.Codec || mergedAudio.Codec != audio.Codec
                || mergedVideo.Width != readVideo.Width || mergedVideo.Height != readVideo.Height || mergedAudio.Channels != audio.Channels || mergedAudio.SampleRate != audio.SampleRate
                || Math.Abs(mergedVideo.Duration - duration) > .30 || Math.Abs(mergedAudio.Duration - duration) > .30) {
                throw new UserOperationException("Az összecsomagolt média sávellenőrzése sikertelen.");
            }
            progress?.Report(99);
            token.ThrowIfCancellationRequested();
            // With overwrite false, a file created at output since the earlier check makes the
            // move fail instead of being replaced.
            File.Move(merged, output, false);
            // The file is already in place, so an exception from the progress handler here is
            // swallowed instead of failing a finished call.
            try { progress?.Report(100); } catch { }
            return new(output, bytes, videoResult.Format, audioResult.Format, readVideo.Codec, audio.Codec, duration);
        } finally { await TemporaryDirectoryCleanup.TryDeleteAsync(directory, parent, ".online-compose-").ConfigureAwait(false); }
    }
    /// <summary>
    /// Allows 1–64 characters, each an ASCII letter, digit, '-', '.' or '_'. A null id fails the
    /// length pattern.
    /// </summary>
    internal static bool ValidId(string id) => id is { Length: >= 1 and <= 64 } && id.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    /// <summary>
    /// A video track keeps Channels and SampleRate at 0, and an audio track keeps Width and Height
    /// at 0.
    /// </summary>
    private sealed record Track(string Codec, double Duration, int Width, int Height, int Channels, int SampleRate);
    /// <summary>
    /// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// to the captured synchronization context.
    /// </summary>
    private sealed class InlineProgress(Action<double> report) : IProgress<double> { public void Report(double value)=>report(value); }
}
