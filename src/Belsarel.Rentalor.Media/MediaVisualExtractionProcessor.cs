/*
 * Turns one moment of a video into a PNG or a short stretch of it into a looping GIF by running
 * the bundled FFmpeg executables as child processes. ProcessAsync checks the options and paths,
 * inspects the source through MediaInspectionService, renders into a fresh private directory
 * beside the requested output, checks the result with ffprobe in Verify, and only then moves it to
 * the requested name. A PNG takes one FFmpeg pass, while a GIF takes two: a palette pass and then
 * an encode pass that uses that palette. Progress rises through fixed bands from 5 to 99, and the
 * private directory is cleaned up whether the work succeeds or fails.
 */
using System.Globalization;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Media;

/// <summary>
/// Extracts a local image from a verified-format video without copying its source container.
/// </summary>
public sealed partial class MediaVisualExtractionProcessor : IMediaProcessor
{
	/// <summary>
	/// Full path of ffmpeg.exe, the renderer started by Run.
	/// </summary>
	private readonly string executable;
	/// <summary>
	/// Full path of ffprobe.exe, used only by Verify to inspect the finished output.
	/// </summary>
	private readonly string probe;
	private readonly string directory;
	private readonly MediaInspectionService inspection;
	private readonly ProcessRunner runner = new();

	public MediaVisualExtractionProcessor(string? engineDirectory = null)
	{
		// With no engine directory given, the process-wide FFmpeg directory is used; making it
		// absolute keeps both executable paths independent of the working directory.
		directory = Path.GetFullPath(engineDirectory ?? RuntimeComponentPaths.Current.FfmpegDirectory);
		executable = Path.Combine(directory, "ffmpeg.exe");
		probe = Path.Combine(directory, "ffprobe.exe");
		inspection = new MediaInspectionService(directory);
	}

	/// <inheritdoc/>
	public bool CanProcess(string toolId) => toolId is "video.frame" or "video.gif";

	/// <inheritdoc/>
	public string GetSuffix(string toolId, MediaOptions options) => toolId switch
	{
		"video.frame" => ".png",
		"video.gif" => ".gif",
		_ => throw new UserOperationException("Ismeretlen képkimentési művelet.")
	};

	/// <inheritdoc/>
	// The requested range is explicit, bounded and encoded as an invariant argument.
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "Temporal and pixel limits format invariant FFmpeg arguments.")]
	public async Task ProcessAsync(string toolId, string sourcePath, string temporaryOutputPath, MediaOptions options, Action<double> progress, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		if (!CanProcess(toolId)) throw new UserOperationException("Ismeretlen képkimentési művelet.");
		// GIFs are capped at 640 pixels per side, single frames at 4096.
		var gif = toolId == "video.gif";
		var imageMaximum = gif ? 640 : 4096;
		if (!double.IsFinite(options.StartSeconds) || options.StartSeconds < 0 || options.StartSeconds > 86400 ||
			options.MaxWidth < 1 || options.MaxWidth > imageMaximum || options.MaxHeight < 1 || options.MaxHeight > imageMaximum) throw new UserOperationException("A kezdőpont 0–86400 másodperc, a legnagyobb szélesség és magasság 1–" + imageMaximum + " képpont lehet.");
		// The pixel budget counts rounded-up frames, for example 640×480 at 10 s and 24 fps gives
		// 307200 × 240 = 73,728,000, which passes, while 640×640 gives 98,304,000 and is rejected;
		// fewer than two frames are also refused.
		if (gif && (!double.IsFinite(options.DurationSeconds) || options.DurationSeconds <= 0 || options.DurationSeconds > 15 ||
			options.Fps is < 1 or > 24 || options.DurationSeconds * options.Fps < 2 ||
			options.MaxWidth * options.MaxHeight * Math.Ceiling(options.DurationSeconds * options.Fps) > 80_000_000)) throw new UserOperationException("A GIF legfeljebb 15 másodperc, 24 fps és 640 × 640 képpont lehet. Legalább 2 képkocka és összesen legfeljebb 80 megapixel választható; csökkentsd a méretet, hosszt vagy fps-t.");
		if (!Path.IsPathFullyQualified(sourcePath) || !Path.IsPathFullyQualified(temporaryOutputPath)) throw new UserOperationException("Teljes helyi fájlelérési utak szükségesek.");
		var source = Path.GetFullPath(sourcePath);
		var requested = Path.GetFullPath(temporaryOutputPath);
		// The name must be free now, and File.Move at the end is told not to overwrite, so a file
		// that appears meanwhile makes that move throw instead of being replaced.
		if (File.Exists(requested) || Directory.Exists(requested)) throw new UserOperationException("A kimeneti név már foglalt.");

		using var runtime = new VerifiedFfmpegRuntime(directory, cancellationToken);
		var demuxer = MediaInspectionService.Demuxer(Path.GetExtension(source));
		// Holding the source open with FileShare.Read until the method returns keeps other handles
		// from opening it for writing while it is inspected and rendered.
		using var sourceLease = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
		var details = await inspection.InspectVerifiedAsync(source, runtime, cancellationToken).ConfigureAwait(false);
		// Attached pictures such as cover art are skipped, so the first real moving-picture stream
		// is used.
		var video = details.Streams.FirstOrDefault(stream => stream.Kind == "video" && !stream.IsAttachedPicture) ?? throw new UserOperationException("A fájl nem tartalmaz mozgóképsávot.");
		// The width is widened to long before multiplying so a huge reported size cannot overflow
		// int and slip under the 40-megapixel limit.
		if (video.Width is not { } width || video.Height is not { } height || (long)width * height > 40_000_000 ||
			details.DurationSeconds is not { } duration || duration <= 0 || duration > 86400)
			throw new UserOperationException("Legfeljebb 40 megapixeles képkockák és 24 órás, ismert hosszúságú videó használható.");
		// The start must lie strictly before the end, while a GIF may end up to 1 ms past the
		// reported duration to absorb rounding in the probed length.
		if (options.StartSeconds >= duration || (gif && options.StartSeconds + options.DurationSeconds > duration + .001)) throw new UserOperationException("A kijelölt időpontnak vagy részletnek a videó hosszán belül kell lennie.");

		progress(5);
		cancellationToken.ThrowIfCancellationRequested();
		// A random name in the output's own folder keeps the intermediate files apart from other
		// runs and lets the final move stay inside that folder.
		var privateDirectory = Path.Combine(Path.GetDirectoryName(requested)!, ".rentalor-video-visual-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(privateDirectory);
		var output = Path.Combine(privateDirectory, "result" + GetSuffix(toolId, options));
		var palette = Path.Combine(privateDirectory, "palette.png");
		try
		{
			// min(iw,…) and min(ih,…) only ever shrink, so small videos are not upscaled; the
			// aspect ratio is kept inside the box, and setsar=1 makes the pixels square.
			var scale = $"scale=w='min(iw,{options.MaxWidth})':h='min(ih,{options.MaxHeight})':force_original_aspect_ratio=decrease:flags=lanczos,setsar=1";
			if (gif)
			{
				// "-n" stops FFmpeg from overwriting an existing file, and the input format is
				// forced to the demuxer chosen from the source extension instead of being guessed
				// from the content.
				List<string> paletteArguments = [
					"-v", "error", "-nostdin", "-nostats", "-n", "-max_alloc", "268435456",
					"-progress", "pipe:1", "-stats_period", "0.1",
					"-protocol_whitelist", "file,pipe", "-f", demuxer];
				if (demuxer == "mov") paletteArguments.AddRange(["-enable_drefs", "0", "-use_absolute_path", "0"]);
				paletteArguments.AddRange([
					"-ss", Number(options.StartSeconds), "-i", source,
					"-map", "0:" + video.Index,
					"-t", Number(options.DurationSeconds), "-an", "-sn", "-dn", "-map_metadata", "-1", "-map_chapters", "-1",
					"-vf", $"trim=duration={Number(options.DurationSeconds)},setpts=PTS-STARTPTS,fps={options.Fps},{scale},palettegen=max_colors=256:stats_mode=diff",
					"-frames:v", "1", "-c:v", "png", "-f", "image2", "-update", "1", palette]);
				// The palette pass fills the 5–40 progress band, the GIF pass the 40–90 band.
				await Run(paletteArguments, options.DurationSeconds, 5, 40, progress, cancellationToken).ConfigureAwait(false);
				cancellationToken.ThrowIfCancellationRequested();

				List<string> gifArguments = [
					"-v", "error", "-nostdin", "-nostats", "-n", "-max_alloc", "268435456",
					"-progress", "pipe:1", "-stats_period", "0.1",
					"-protocol_whitelist", "file,pipe", "-f", demuxer];
				if (demuxer == "mov") gifArguments.AddRange(["-enable_drefs", "0", "-use_absolute_path", "0"]);
				// The palette file is read back as a second input, and paletteuse maps the
				// trimmed, scaled clip onto it; "-frames:v" caps the output at the rounded-up
				// frame count.
				gifArguments.AddRange([
					"-ss", Number(options.StartSeconds), "-i", source,
					"-protocol_whitelist", "file,pipe", "-f", "image2", "-i", palette,
					"-t", Number(options.DurationSeconds), "-an", "-sn", "-dn", "-map_metadata", "-1", "-map_chapters", "-1",
					"-filter_complex", $"[0:{video.Index}]trim=duration={Number(options.DurationSeconds)},setpts=PTS-STARTPTS,fps={options.Fps},{scale}[clip];[clip][1:v:0]paletteuse=dither=sierra2_4a[out]",
					"-map", "[out]",
					"-frames:v", ((int)Math.Ceiling(options.DurationSeconds * options.Fps)).ToString(CultureInfo.InvariantCulture),
					"-loop", "0", "-c:v", "gif", "-fs", (128 * 1024 * 1024).ToString(CultureInfo.InvariantCulture), "-f", "gif", output]);
				await Run(gifArguments, options.DurationSeconds, 40, 90, progress, cancellationToken).ConfigureAwait(false);
			}
			else {
				List<string> imageArguments = [
					"-v", "error", "-nostdin", "-nostats", "-n", "-max_alloc", "268435456",
					"-progress", "pipe:1", "-stats_period", "0.1",
					"-protocol_whitelist", "file,pipe", "-f", demuxer];
				if (demuxer == "mov") imageArguments.AddRange(["-enable_drefs", "0", "-use_absolute_path", "0"]);
				imageArguments.AddRange([
					"-ss", Number(options.StartSeconds), "-i", source,
					"-map", "0:" + video.Index,
					"-an", "-sn", "-dn", "-map_metadata", "-1", "-map_chapters", "-1",
					"-vf", scale, "-frames:v", "1", "-c:v", "png",
					"-fs", (128 * 1024 * 1024).ToString(CultureInfo.InvariantCulture), "-f", "image2", "-update", "1", output]);
				// Passing a duration of 1 means the progress bar reaches 90 once one second of
				// output time is reported; Run clamps any value above that.
				await Run(imageArguments, 1, 5, 90, progress, cancellationToken).ConfigureAwait(false);
			}
			cancellationToken.ThrowIfCancellationRequested();
			progress(92);
			await Verify(output, gif, options, cancellationToken).ConfigureAwait(false);
			cancellationToken.ThrowIfCancellationRequested();
			progress(99);
			cancellationToken.ThrowIfCancellationRequested();
			// The result is moved only after Verify has passed, so a failed render never reaches
			// the requested path.
			File.Move(output, requested, false);
		}
		finally
		{
			// Runs on success, failure and cancellation alike, and receives the parent folder and
			// the prefix that the private directory's name was built from.
			await TemporaryDirectoryCleanup.TryDeleteAsync(privateDirectory, Path.GetDirectoryName(requested), ".rentalor-video-visual-").ConfigureAwait(false);
		}
	}

	// Frame output is complete only when the child exits successfully and pipe progress ends.
	private async Task Run(List<string> args, double duration, double minimum, double maximum, Action<double> progress, CancellationToken token)
	{
		// Tracking the last reported value keeps the progress callback from ever moving backwards.
		var last = minimum;
		// Each FFmpeg pass is given a three-minute timeout, and its stderr is limited to 16 KiB.
		var result = await runner.RunAsync(new(executable, args, TimeSpan.FromMinutes(3), StandardErrorLineLimit: 16 * 1024, StandardOutputLine: line =>
		{
			// "out_time_us=" is 12 characters long, so the number starts at index 12.
			if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan(12), out var micros))
			{
				// For example, with the band 5–40, a 4 s clip and out_time_us=2000000, the value
				// is 5 + 35 × 2 / 4 = 22.5.
				var value = Math.Clamp(minimum + (maximum - minimum) * micros / 1_000_000 / duration, minimum, maximum);
				if (value > last) { last = value; progress(value); }
			}
		}), token).ConfigureAwait(false);
		if (result.ExitCode != 0) throw new UserOperationException("A videóból nem készíthető el a kért kép. Ellenőrizd az időpontot és a fájlt.");
		// Reaching this line means a zero exit code, so the band is reported as complete even if
		// the last progress line fell short of it.
		progress(maximum);
	}

	// A palette result, an animated GIF and a selected frame have different container contracts.
	private async Task Verify(string output, bool gif, MediaOptions options, CancellationToken token)
	{
		// -count_frames makes ffprobe decode the whole output, which is what supplies
		// nb_read_frames for the GIF check below.
		var result = await runner.RunAsync(new(probe, ["-hide_banner", "-v", "error", "-print_format", "json", "-count_frames", "-show_format", "-show_streams", output], TimeSpan.FromSeconds(20)), token).ConfigureAwait(false);
		if (result.ExitCode != 0 || MediaInspectionService.ParseInspection(result.StandardOutput) is not { } document) throw new UserOperationException("A kimenet nem ellenőrizhető.");
		if (gif)
		{
			// Only video streams are kept, so Single() below fails unless there is exactly one.
			var video = document.RootElement.GetProperty("streams").EnumerateArray().Where(stream => Text(stream, "codec_type") == "video").ToArray();
			var size = new FileInfo(output).Length;
			// The probe counts the decoded frames itself (nb_read_frames), since a GIF stream often
			// reports no nb_frames. It must report exactly one video stream, or this line throws.
			var frames = int.Parse(Text(video.Single(), "nb_read_frames"), CultureInfo.InvariantCulture);
			// 134217728 bytes is 128 MiB, the same limit passed to FFmpeg as -fs. The fps filter
			// rounds the clip's whole microseconds × fps to the nearest frame, halves upwards.
			if (frames != (int)Math.Round(Math.Round(options.DurationSeconds * 1_000_000) * options.Fps / 1_000_000, MidpointRounding.AwayFromZero) || size is < 1 or > 134217728 ||
				(document.RootElement.TryGetProperty("format", out var format) && format.TryGetProperty("format_name", out var name) && !name.GetString()!.Split(',').Contains("gif"))) throw new UserOperationException("Az elkészült GIF nem érvényes.");
		}
		else if (document.RootElement.GetProperty("streams").EnumerateArray().Count(stream => Text(stream, "codec_type") == "video") != 1)
			throw new UserOperationException("Az elkészült PNG nem érvényes.");
	}

	/// <summary>
	/// "R" with the invariant culture always writes a period as the decimal separator, for example
	/// 1.5 becomes "1.5" even under a comma-decimal locale, so FFmpeg can parse the times.
	/// </summary>
	private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
