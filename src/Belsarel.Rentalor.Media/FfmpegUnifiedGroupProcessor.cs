/*
 * Joins 2 to 20 audio or video files into one output. Each source is first normalised into a
 * segment in a private staging directory: lossless FFV1 plus PCM in Matroska for video, or PCM WAV
 * for audio. The segments are then concatenated with ffmpeg's concat demuxer and encoded to the
 * chosen format. ProcessWindows runs the whole pipeline: inspect and size-check the sources, count
 * frames, encode and verify each segment, write an ffconcat manifest, encode and verify the
 * result, then move it into place through a hidden pending name. A background watcher re-measures
 * the staging directory every 200 ms and cancels the shared token on failure. Progress runs 0–10
 * for inspection, 10–65 for segments, 65–95 for the final encode, then 99.
 */
using System.Globalization;
using System.Text;
using System.Runtime.Versioning;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Media;

public sealed partial class FfmpegUnifiedGroupProcessor : IMediaGroupProcessor
{
    private readonly string directory;
    private readonly string executable;
    private readonly string probe;
    /// <summary>
    /// One runner is shared by CountFrames and Encode, and each of them starts ffmpeg through it
    /// with a 24-hour limit.
    /// </summary>
    private readonly ProcessRunner runner = new();
    public FfmpegUnifiedGroupProcessor(string? engineDirectory = null)
    {
        // A null argument falls back to the runtime's ffmpeg directory, and GetFullPath makes a
        // relative path absolute against the current directory.
        directory = Path.GetFullPath(engineDirectory ?? RuntimeComponentPaths.Current.FfmpegDirectory);
        executable = Path.Combine(directory, "ffmpeg.exe");
        probe = Path.Combine(directory, "ffprobe.exe");
    }
    public bool CanProcess(string toolId) => toolId is "audio.join" or "video.join";
    public string GetSuffix(string toolId, MediaOptions options)
    {
        // Two booleans are compared, so video.join needs Mp4, Webm, Mkv or Mov, and audio.join
        // needs any other defined format. For example, audio.join with Mp4 gives false != true and
        // throws.
        if (!CanProcess(toolId) || !Enum.IsDefined(options.Format) || ((toolId == "video.join") != (options.Format is MediaFormat.Mp4 or MediaFormat.Webm or MediaFormat.Mkv or MediaFormat.Mov))) throw new UserOperationException("A művelethez illő hang- vagy videóformátumot válassz.");
        // The suffix is the lower-cased enum name, so Mp4 gives ".mp4".
        return "." + options.Format.ToString().ToLowerInvariant();
    }
    /// <summary>
    /// Round-trip invariant formatting keeps a dot decimal separator in ffmpeg arguments and
    /// manifest durations.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses "30000/1001" as about 29.97, accepts ':' as the separator too, and returns a lone
    /// number unchanged. It returns NaN for null, more than two parts, unparseable text or a
    /// denominator that is not positive.
    /// </summary>
    private static double Rational(string? value)
    {
        var parts = value?.Split([':', '/']);
        if (parts == null || parts.Length > 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var first)) return double.NaN;
        if (parts.Length == 1) return first;
        return double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var second) && second > 0 ? first / second : double.NaN;
    }
    /// <summary>
    /// Forces the demuxer chosen from the file extension and limits input to the file protocol. For
    /// mov it also turns off data references and absolute-path lookups.
    /// </summary>
    private static void AddInput(List<string> args, string path)
    {
        var demuxer = MediaInspectionService.Demuxer(Path.GetExtension(path));
        args.AddRange(["-protocol_whitelist", "file", "-f", demuxer]);
        if (demuxer == "mov") args.AddRange(["-enable_drefs", "0", "-use_absolute_path", "0"]);
        args.AddRange(["-i", path]);
    }
    private sealed record Info(double Duration, int Videos, int Audios, int Width, int Height, string Fps, double Rate, int SampleRate, int Channels, string VideoCodec, string AudioCodec, string Container, string Brand);

    public Task ProcessAsync(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutputPath, MediaOptions options, Action<double> progress, CancellationToken token)
    {
        // Because this method is not async, a non-Windows caller gets the exception straight away
        // instead of a faulted task.
        if (!OperatingSystem.IsWindows()) throw new UserOperationException("Az összefűzéshez Windows szükséges.");
        return ProcessWindows(toolId, sourcePaths, temporaryOutputPath, options, progress, token);
    }

    [SupportedOSPlatform("windows")]
    private async Task ProcessWindows(string toolId, IReadOnlyList<string> sourcePaths, string temporaryOutputPath, MediaOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var suffix = GetSuffix(toolId, options);
        bool video = toolId == "video.join";
        if (sourcePaths.Count < 2 || sourcePaths.Count > 20) throw new UserOperationException("2–20 médiafájl szükséges az összefűzéshez.");
        if (options.AudioBitrateKbps < 32 || options.AudioBitrateKbps > 320 || options.VideoBitrateKbps < 100 || options.VideoBitrateKbps > 100_000) throw new UserOperationException("Nem támogatott hang- vagy videóbitráta.");
        var paths = sourcePaths.Select(UnifiedMediaFiles.LocalPath).ToArray();
        var output = UnifiedMediaFiles.LocalPath(temporaryOutputPath);
        // The output directory lease is held for the whole operation, and the occupied-name check
        // runs after it is taken.
        using var outputDirectory = new UnifiedMediaPathLease(Path.GetDirectoryName(output)!, true);
        if (File.Exists(output) || Directory.Exists(output)) throw new UserOperationException("A kimeneti név már foglalt.");
        using var ffmpeg = new VerifiedFfmpegRuntime(directory, token);
        var sourceLeases = new List<UnifiedMediaPathLease>();
        string? staging = null;
        // pending is the hidden finished file awaiting its rename, and violation carries the
        // watcher's error message into the catch below.
        string? pending = null, violation = null;
        Task? watcher = null;
        // The 24-hour deadline is linked with the caller's token. monitoring stays separate so
        // that stopping the watcher never cancels the work.
        using var deadline = new CancellationTokenSource(TimeSpan.FromHours(24));
        using var guarded = CancellationTokenSource.CreateLinkedTokenSource(token, deadline.Token);
        using var monitoring = new CancellationTokenSource();
        var workToken = guarded.Token;
        try
        {
        long bytes = 0;
        double expected = 0;
        var infos = new List<Info>();
        foreach (var path in paths)
        {
            workToken.ThrowIfCancellationRequested();
            var source = new UnifiedMediaPathLease(path, pinContent: false);
            sourceLeases.Add(source);
            // The checked addition throws on overflow. The cap is 20 GiB (21,474,836,480 bytes)
            // across all sources, and an empty source is rejected.
            bytes = checked(bytes + source.Stream.Length);
            if (source.Stream.Length <= 0 || bytes > 21_474_836_480L) throw new UserOperationException("Nem üres, összesen legfeljebb 20 GiB méretű források használhatók.");
            var info = await Inspect(path, workToken).ConfigureAwait(false);
            // By operator precedence, a video source needs exactly one video stream with any
            // number of audio streams. An audio source needs no video and exactly one audio
            // stream.
            if (video ? info.Videos != 1 : info.Videos != 0 || info.Audios != 1) throw new UserOperationException("Videóösszefűzéshez videók, hangösszefűzéshez kizárólag hangot tartalmazó fájlok szükségesek.");
            infos.Add(info);
            expected += info.Duration;
            if (expected > 86_400) throw new UserOperationException("Az összesített forráshossz legfeljebb 24 óra lehet.");
            // Inspection fills 0–10, so the third of five files reports 6.
            progress.Invoke(10d * infos.Count / paths.Length);
        }
        staging = UnifiedMediaFiles.CreatePrivateDirectory(Path.GetDirectoryName(output)!);
        using var stagingLease = new UnifiedMediaPathLease(staging, true);
        // When Task.Delay is cancelled through monitoring, the watcher ends quietly. Any other
        // exception records a message and cancels guarded, which the catch after the try turns
        // into a UserOperationException.
        watcher = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(200, monitoring.Token).ConfigureAwait(false);
                    UnifiedMediaFiles.MeasurePrivateDirectory(staging);
                }
            }
            catch (OperationCanceledException) when (monitoring.IsCancellationRequested) { }
            catch (Exception exception)
            {
                violation = exception is UserOperationException ? exception.Message : "Az ideiglenes munkaterület nem ellenőrizhető.";
                guarded.Cancel();
            }
        });
        var first = infos[0];
        // Dimensions are rounded up to even values, so 1919×1081 becomes 1920×1082.
        int width = (first.Width + 1) / 2 * 2, height = (first.Height + 1) / 2 * 2;
        string fps = first.Fps;
        var segments = new List<(string Path, double Duration)>();
        double total = 0, completed = 0;
        for (int i = 0; i < paths.Length; i++)
        {
            workToken.ThrowIfCancellationRequested();
            var segment = Path.Combine(staging, $"segment-{i:00}" + (video ? ".mkv" : ".wav"));
            // Each source gets a share of the 10–65 range in proportion to its duration. With 100
            // s in total and a 40 s first file, that file gets start 10 and span 22, and the next
            // starts at 32.
            double start = 10 + 55d * completed / expected, span = 55d * infos[i].Duration / expected;
            // For video, frame counting takes the first quarter of the span and the encode takes
            // the rest.
            long frames = video ? await CountFrames(paths[i], fps, infos[i].Duration, start, span * .25, progress, workToken).ConfigureAwait(false) : 0;
            // The real frame count at the target rate sets the duration, so 1500 frames at 25 fps
            // gives 60 s.
            double segmentDuration = video ? frames / first.Rate : infos[i].Duration;
            // At 48 kHz, 60 s is 2,880,000 samples. apad and atrim then pad or cut the audio to
            // exactly that count so that it matches the video length.
            long sourceSampleCount = (long)Math.Round(segmentDuration * 48_000, MidpointRounding.AwayFromZero);
            var args = BaseArguments();
            AddInput(args, paths[i]);
            // A source without audio gets generated silent stereo, so every segment has the audio
            // stream that the concat step maps.
            if (video && infos[i].Audios == 0) args.AddRange(["-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo"]);
            args.AddRange(["-map_metadata", "-1", "-map_chapters", "-1", "-sn", "-dn"]);
            // The filters reset timestamps, convert to the first file's frame rate, fit the
            // picture inside the target size, centre it on black padding and set square pixels.
            // FFV1 with -g 1 keeps every frame intra-coded.
            if (video) args.AddRange([
                "-map", "0:v:0", "-map", infos[i].Audios == 0 ? "1:a:0" : "0:a:0",
                "-vf", $"setpts=PTS-STARTPTS,fps={first.Fps},scale={width}:{height}:force_original_aspect_ratio=decrease:force_divisible_by=2,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:color=black,setsar=1",
                "-pix_fmt", "yuv420p", "-c:v", "ffv1", "-level", "3", "-g", "1", "-threads", "2", "-af", $"aresample=48000,aformat=sample_fmts=s16:channel_layouts=stereo,asetpts=N/SR/TB,apad=whole_len={sourceSampleCount},atrim=end_sample={sourceSampleCount}", "-t", Number(segmentDuration)]);
            else args.AddRange(["-map", "0:a:0", "-vn", "-af", "aresample=48000,aformat=sample_fmts=s16:channel_layouts=stereo,asetpts=N/SR/TB", "-rf64", "auto"]);
            // The return value is not used here. The call only throws when less than 1 MiB of the
            // 20 GiB staging budget remains.
            Remaining(staging);
            args.AddRange(["-c:a", "pcm_s16le", "-ar", "48000", "-ac", "2", "-f", video ? "matroska" : "wav", segment]);
            await Encode(args, segmentDuration, start + (video ? span * .25 : 0), span * (video ? .75 : 1), progress, workToken).ConfigureAwait(false);
            using (var segmentLease = new UnifiedMediaPathLease(segment, pinContent: false)) if (segmentLease.Stream.Length <= 0) throw new UserOperationException("Üres köztes média készült.");
            var result = await Inspect(segment, workToken).ConfigureAwait(false);
            // A video segment must match the frame-derived duration within 0.01 s, the exact
            // target size, and the first file's rate within 0.001.
            if (result.Audios != 1 || result.SampleRate != 48000 || result.Channels != 2 || result.Videos != (video ? 1 : 0) || video && (Math.Abs(result.Duration - segmentDuration) > .01 || result.Width != width || result.Height != height || Math.Abs(result.Rate - first.Rate) > .001)) throw new UserOperationException("A köztes média egységesítése nem sikerült.");
            // Audio segments use the duration measured from the WAV, while video keeps the
            // frame-derived value.
            double effectiveDuration = video ? segmentDuration : result.Duration;
            segments.Add((segment, effectiveDuration));
            total += effectiveDuration;
            // completed advances by the source duration, so the next progress start is based on
            // the same totals as expected.
            completed += infos[i].Duration;
            UnifiedMediaFiles.MeasurePrivateDirectory(staging);
        }
        // The limit of 86,401 s allows one second of slack over the 24-hour limit.
        if (total > 86_401) throw new UserOperationException("Az egységesített média túllépi a 24 órás időkorlátot.");
        var manifest = Path.Combine(staging, "inputs.ffconcat");
        // Entries name only the segment file names, relative to the manifest, which works with
        // -safe 1. Each entry carries an explicit duration, and the file is written as UTF-8
        // without a BOM.
        await File.WriteAllTextAsync(manifest, "ffconcat version 1.0\n" + string.Join('\n', segments.Select(segment => "file '" + Path.GetFileName(segment.Path) + "'\nduration " + Number(segment.Duration))) + "\n", new UTF8Encoding(false), workToken).ConfigureAwait(false);
        var encoded = Path.Combine(staging, "result" + suffix);
        var final = new List<string>(BaseArguments());
        final.AddRange(["-protocol_whitelist", "file", "-f", "concat", "-safe", "1", "-i", manifest, "-map_metadata", "-1", "-map_chapters", "-1", "-sn", "-dn"]);
        if (video)
        {
            // A constant frame rate at the first file's rate is forced. WebM uses VP9, and the
            // other containers use the H.264 encoder the verified runtime reports.
            final.AddRange(["-map", "0:v:0", "-r", first.Fps, "-fps_mode", "cfr", "-c:v", options.Format == MediaFormat.Webm ? "libvpx-vp9" : ffmpeg.H264Encoder, "-pix_fmt", "yuv420p", "-b:v", options.VideoBitrateKbps + "k", "-threads", "2"]);
            if (options.Format == MediaFormat.Webm) final.AddRange(["-deadline", "good", "-cpu-used", "4"]);
        }
        else final.Add("-vn");
        final.AddRange(["-map", "0:a:0", "-c:a", AudioCodec(options.Format), "-ar", "48000", "-ac", "2"]);
        // A bitrate is set only for lossy formats; WAV and FLAC ignore it.
        if (options.Format is not MediaFormat.Wav and not MediaFormat.Flac) final.AddRange(["-b:a", options.AudioBitrateKbps + "k"]);
        if (options.Format == MediaFormat.Wav) final.AddRange(["-rf64", "auto"]);
        // faststart puts the index at the front of MP4-family files.
        if (options.Format is MediaFormat.Mp4 or MediaFormat.Mov or MediaFormat.M4a) final.AddRange(["-movflags", "+faststart"]);
        Remaining(staging);
        // Muxer names are matroska for Mkv, ipod for M4a and adts for Aac, and the lower-cased
        // enum name otherwise.
        final.AddRange(["-f", options.Format switch { MediaFormat.Mkv => "matroska", MediaFormat.M4a => "ipod", MediaFormat.Aac => "adts", _ => options.Format.ToString().ToLowerInvariant() }, encoded]);
        await Encode(final, total, 65, 30, progress, workToken).ConfigureAwait(false);
        var outputInfo = await Inspect(encoded, workToken).ConfigureAwait(false);
        // The duration tolerance is max(0.3, 0.065 × file count), so 10 files allow 0.65 s. AAC
        // output must report an aac container and MOV output the qt brand.
        if (outputInfo.Audios != 1 || outputInfo.SampleRate != 48000 || outputInfo.Channels != 2 || outputInfo.Videos != (video ? 1 : 0) || Math.Abs(outputInfo.Duration - total) > Math.Max(.3, paths.Length * .065) || video && (outputInfo.Width != width || outputInfo.Height != height || Math.Abs(outputInfo.Rate - first.Rate) > .001) || options.Format == MediaFormat.Aac && outputInfo.Container != "aac" || options.Format == MediaFormat.Mov && outputInfo.Brand.Trim() != "qt") throw new UserOperationException($"A kimeneti média ellenőrzése sikertelen: {outputInfo.Duration:0.###}/{total:0.###} s, {outputInfo.Width}×{outputInfo.Height}, {outputInfo.Rate:0.###}/{first.Rate:0.###} fps, {outputInfo.SampleRate} Hz, {outputInfo.Channels} csatorna.");
        using (var outputLease = new UnifiedMediaPathLease(encoded, pinContent: false)) if (outputLease.Stream.Length <= 0) throw new UserOperationException("Üres kimenet készült.");
        UnifiedMediaFiles.MeasurePrivateDirectory(staging);
        progress.Invoke(99);
        workToken.ThrowIfCancellationRequested();
        // The watcher is stopped before the move, and the token is checked again because the
        // watcher may have cancelled just before it stopped.
        monitoring.Cancel();
        await watcher.ConfigureAwait(false);
        workToken.ThrowIfCancellationRequested();
        // The result waits under a random hidden name in the output directory, so the real name
        // appears only once the file is complete.
        pending = Path.Combine(Path.GetDirectoryName(output)!, ".rentalor-unified-final-" + Guid.NewGuid().ToString("N") + suffix);
        File.Move(encoded, pending);
        File.SetAttributes(pending, FileAttributes.Hidden);
        // The staging lease is released before the directory is removed, and staging is nulled so
        // the finally block does not remove it again.
        stagingLease.Dispose();
        UnifiedMediaFiles.RemovePrivateDirectory(staging, Path.GetDirectoryName(output)!);
        staging = null;
        workToken.ThrowIfCancellationRequested();
        File.SetAttributes(pending, FileAttributes.Normal);
        // File.Move does not overwrite here, so it throws if the output name was taken in the
        // meantime.
        File.Move(pending, output);
        pending = null;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new UserOperationException(violation ?? "Az összefűzés túllépte a 24 órás futási időkorlátot."); }
        finally
        {
            // Cleanup waits for the watcher, deletes any pending file and staging directory, and
            // releases the source leases even if deletion throws.
            monitoring.Cancel();
            if (watcher != null) await watcher.ConfigureAwait(false);
            try
            {
                if (pending != null && File.Exists(pending)) File.Delete(pending);
                if (staging != null) UnifiedMediaFiles.RemovePrivateDirectory(staging, Path.GetDirectoryName(output)!);
            }
            finally
            {
                foreach (var lease in sourceLeases) lease.Dispose();
            }
        }
    }
    private static string AudioCodec(MediaFormat format) => format switch { MediaFormat.Wav => "pcm_s16le", MediaFormat.Flac => "flac", MediaFormat.Mp3 => "libmp3lame", MediaFormat.Opus or MediaFormat.Webm => "libopus", MediaFormat.Ogg => "libvorbis", _ => "aac" };
    /// <summary>
    /// -n refuses to overwrite, -xerror stops on the first error, and -max_alloc caps a single
    /// allocation at 256 MiB. Progress key=value lines go to stdout every 0.2 s, which is what the
    /// line callbacks parse.
    /// </summary>
    private static List<string> BaseArguments() => ["-hide_banner", "-v", "error", "-xerror", "-nostdin", "-nostats", "-n", "-max_alloc", "268435456", "-filter_threads", "2", "-progress", "pipe:1", "-stats_period", "0.2"];

    /// <summary>
    /// Subtracts the staging directory's measured size from 20 GiB and fails when under 1 MiB would
    /// remain.
    /// </summary>
    private static long Remaining(string staging)
    {
        long remaining = 21_474_836_480L - UnifiedMediaFiles.MeasurePrivateDirectory(staging);
        if (remaining < 1_048_576L) throw new UserOperationException("Nincs további hely a 20 GiB-os ideiglenes keretben.");
        return remaining;
    }

    /// <summary>
    /// Decodes the first video stream through the same fps filter into the null muxer and takes the
    /// largest frame= value seen. out_time_us is scaled against the estimated duration into the
    /// given progress window.
    /// </summary>
    private async Task<long> CountFrames(string path, string fps, double estimate, double start, double span, Action<double> progress, CancellationToken token)
    {
        var args = BaseArguments();
        AddInput(args, path);
        args.AddRange(["-map", "0:v:0", "-an", "-sn", "-dn", "-vf", "setpts=PTS-STARTPTS,fps=" + fps, "-f", "null", "-"]);
        long frames = 0;
        double last = start;
        var result = await runner.RunAsync(new ProcessRequest(executable, args, TimeSpan.FromHours(24), null, 16_384, line =>
        {
            if (line.StartsWith("frame=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) frames = Math.Max(frames, v);
            if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(12), NumberStyles.Integer, CultureInfo.InvariantCulture, out var us))
            {
                // The clamp plus the greater-than check keep reported progress inside the window
                // and never moving backwards.
                double out_time = Math.Clamp(start + span * us / 1_000_000 / estimate, start, start + span);
                if (out_time > last)
                {
                    last = out_time;
                    progress.Invoke(out_time);
                }
            }
        }), token).ConfigureAwait(false);
        // A failed run, zero frames or more than 10,368,000 frames rejects the source.
        if (result.ExitCode != 0 || frames <= 0 || frames > 10_368_000) throw new UserOperationException("A tényleges videóképkockák száma nem állapítható meg.");
        token.ThrowIfCancellationRequested();
        return frames;
    }

    /// <summary>
    /// Runs ffmpeg and maps out_time_us onto the progress window. With start 65, span 30 and
    /// duration 100, an output time of 50 s reports 80.
    /// </summary>
    private async Task Encode(List<string> args, double duration, double start, double span, Action<double> progress, CancellationToken token)
    {
        double last = start;
        var result = await runner.RunAsync(new ProcessRequest(executable, args, TimeSpan.FromHours(24), null, 16_384, line =>
        {
            // Every line other than a parseable out_time_us is ignored.
            if (!line.StartsWith("out_time_us=", StringComparison.Ordinal) || !long.TryParse(line.AsSpan("out_time_us=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var microseconds)) return;
            double out_time = Math.Clamp(start + span * microseconds / 1_000_000 / duration, start, start + span);
            if (out_time > last)
            {
                last = out_time;
                progress.Invoke(out_time);
            }
        }), token).ConfigureAwait(false);
        // A non-zero exit code becomes a single user message, and the token is checked afterwards
        // so a cancellation that ended the process still surfaces as cancellation.
        if (result.ExitCode != 0) throw new UserOperationException("A média egységesítése vagy összefűzése nem sikerült. Ellenőrizd a fájlokat, a kimeneti formátumot és a szabad lemezterületet.");
        token.ThrowIfCancellationRequested();
    }
}
