/*
 * Runs the bundled ffmpeg and ffprobe binaries to convert, trim, resize and filter media files,
 * and checks every result before handing it over. ProcessAsync opens a VerifiedFfmpegRuntime and
 * passes it to ProcessVerifiedAsync, which validates the options and probes the source with
 * ffprobe. Fade, normalize and silence trimming first run an analysis pass in BuildAudioFilter to
 * build their filter chain. The main ffmpeg command then writes into a private random directory,
 * the output is probed again, and only then is it moved to the requested path. Progress runs from
 * 5 to 44 or 45 during analysis, to 94 while encoding, then 95 and 99.
 */
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Belsarel.Rentalor.Media;

/// <summary>
/// FFmpeg motor; az ellenőrzött futtatókörnyezetben indítja az ffmpeg és ffprobe programot.
/// </summary>
public sealed class FfmpegEngine : IMediaProcessor, IVideoEngine, IAudioEngine
{
	/// <summary>
	/// Full path of the ffmpeg binary inside the engine directory; the constructor derives it and
	/// it never changes.
	/// </summary>
	private readonly string executable;
	/// <summary>
	/// Full path of the ffprobe binary, used for the availability check and by Probe on both the
	/// source and the output.
	/// </summary>
	private readonly string probe;
	private readonly string directory;
	/// <summary>
	/// One runner launches every child process: the version query, both probes, the analysis pass
	/// and the encode.
	/// </summary>
	private readonly ProcessRunner runner = new ProcessRunner();

	/// <summary>
	/// The operation list is the whitelist of tool ids; CanProcess checks membership, so a new tool
	/// must be added here before ProcessVerifiedAsync accepts it.
	/// </summary>
	public EngineCapability Capability { get; } = new EngineCapability(
		"ffmpeg", "FFmpeg",
		["video.convert", "video.compress", "video.trim", "video.remove_audio",
			"audio.convert", "audio.extract", "audio.trim", "audio.volume",
			"video.resize", "video.fps", "video.rotate", "audio.compress",
			"audio.fade", "audio.normalize", "audio.trim_silence",
			"audio.channels", "audio.sample_rate"]);

	/// <summary>
	/// A null argument falls back to the runtime component path; either way the directory is made
	/// absolute before the binary paths are combined from it.
	/// </summary>
	public FfmpegEngine(string? engineDirectory = null)
	{
		directory = Path.GetFullPath(engineDirectory
			?? RuntimeComponentPaths.Current.FfmpegDirectory);
		executable = Path.Combine(directory, "ffmpeg.exe");
		probe = Path.Combine(directory, "ffprobe.exe");
	}

	public bool CanProcess(string toolId) => Capability.Operations.Contains(toolId);

	/// <summary>
	/// The suffix depends only on the format and ignores toolId, e.g. MediaFormat.Mkv gives ".mkv";
	/// the same suffix later picks the demuxer for probing the output.
	/// </summary>
	public string GetSuffix(string toolId, MediaOptions options) =>
		"." + options.Format.ToString().ToLowerInvariant();

	public async Task<EngineAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default)
	{
		// If either binary is missing, the engine is reported as not installed without starting
		// any process.
		if (!File.Exists(executable) || !File.Exists(probe))
			return new EngineAvailability(false, null, "Az FFmpeg motor nincs telepítve.");

		try
		{
			// The verified runtime is held only while the version query runs and is disposed when
			// the try block ends.
			using var _ = new VerifiedFfmpegRuntime(directory, cancellationToken);
			var result = await runner.RunAsync(new ProcessRequest(executable, ["-version"],
				TimeSpan.FromSeconds(10), null, 8192), cancellationToken).ConfigureAwait(false);
			// The version string is the trimmed first line of standard output; a nonzero exit code
			// marks the engine unavailable with a fixed message.
			return new EngineAvailability(result.ExitCode == 0,
				result.StandardOutput.Split('\n')[0].Trim(), result.ExitCode == 0 ? null : "Az FFmpeg motor nem indítható.");
		}
		catch (UserOperationException exception)
		{
			return new EngineAvailability(false, null, exception.Message);
		}
	}

	/// <summary>
	/// Maps a file extension, case-insensitively, to the ffmpeg demuxer name passed with -f, so the
	/// input format is given explicitly rather than probed. Any other extension, including none, is
	/// rejected.
	/// </summary>
	private static string Demuxer(string extension) => extension.ToLowerInvariant() switch
	{
		".mp4" or ".m4a" or ".mov" => "mov",
		".mkv" or ".webm" => "matroska",
		".mp3" => "mp3",
		".wav" => "wav",
		".flac" => "flac",
		".ogg" or ".opus" => "ogg",
		".aac" => "aac",
		".avi" => "avi",
		".wmv" or ".wma" => "asf",
		".flv" => "flv",
		".mpg" or ".mpeg" => "mpeg",
		".ts" => "mpegts",
		_ => throw new UserOperationException("Nem támogatott médiakonténer. Lejátszási listák és hálózati források nem használhatók.")
	};

	/// <summary>
	/// Reads duration, container, brand and per-stream codec facts as JSON, reading only local
	/// files or pipes. Output is capped at 131072 bytes, and truncated output is treated as a
	/// failure because the JSON would be incomplete.
	/// </summary>
	private async Task<MediaInfo> Probe(string path, string demuxer, CancellationToken token)
	{
		var result = await runner.RunAsync(new ProcessRequest(probe,
			["-v", "error", "-protocol_whitelist", "file,pipe", "-f", demuxer,
				"-show_entries", "format=duration,format_name:format_tags=major_brand:stream=codec_type,codec_name,width,height,sample_rate,channels", "-of", "json", Path.GetFullPath(path)],
			TimeSpan.FromSeconds(30), null, 131072), token).ConfigureAwait(false);
		if (result.ExitCode != 0 || result.StandardOutputTruncated)
			throw new UserOperationException("A médiafájl adatai nem olvashatók vagy a fájl sérült.");
		using var document = JsonDocument.Parse(result.StandardOutput);
		var streams = document.RootElement.GetProperty("streams");
		var video = false; var audio = false; var sampleRate = 0; var channels = 0;
		var audioCodec = ""; var videoCodec = "";
		foreach (var stream in streams.EnumerateArray())
		{
			var type = stream.GetProperty("codec_type").GetString();
			if (type == "video")
			{
				video = true;
				// Only the first video stream's codec is kept, but every video stream must pass
				// the frame size check below.
				if (videoCodec.Length == 0 && stream.TryGetProperty("codec_name", out var codec))
					videoCodec = codec.GetString() ?? "";
				var width = stream.GetProperty("width").GetInt32();
				var height = stream.GetProperty("height").GetInt32();
				// The product is taken as long so it cannot overflow int. For example, 7680x4320
				// is 33,177,600 pixels and passes; 8192x8192 is 67,108,864 and is rejected.
				if (width < 1 || height < 1 || (long)width * height > 40_000_000L)
					throw new UserOperationException("A videó képkockája legfeljebb 40 megapixel lehet.");
			}
			// Only the first audio stream is read, which matches the later mapping of 0:a:0.
			if (type == "audio" && !audio)
			{
				if (stream.TryGetProperty("sample_rate", out var rate))
					int.TryParse(rate.GetString(), CultureInfo.InvariantCulture, out sampleRate);
				if (stream.TryGetProperty("channels", out var count))
					count.TryGetInt32(out channels);
				audio = true;
				if (stream.TryGetProperty("codec_name", out var codec)) audioCodec = codec.GetString() ?? "";
			}
		}
		// The duration must be finite and in the range (0, 86400] seconds, i.e. at most 24 hours.
		if (!document.RootElement.TryGetProperty("format", out var format)
			|| !format.TryGetProperty("duration", out var durationElement)
			|| !double.TryParse(durationElement.GetString(), NumberStyles.Float,
				CultureInfo.InvariantCulture, out var duration)
			|| !double.IsFinite(duration) || duration <= 0 || duration > 86400)
			throw new UserOperationException("A média időtartama nem olvasható, vagy meghaladja a 24 órát.");
		// Format name and major brand fall back to empty strings; they are used only to verify MOV
		// and AAC outputs.
		var formatName = format.TryGetProperty("format_name", out var formatElement) ? formatElement.GetString() ?? "" : "";
		var majorBrand = format.TryGetProperty("tags", out var tags) && tags.TryGetProperty("major_brand", out var brand)
			? brand.GetString() ?? "" : "";
		return new MediaInfo(duration, video, audio, sampleRate, channels,
			formatName, majorBrand, audioCodec, videoCodec);
	}

	private sealed record MediaInfo(double Duration, bool Video, bool Audio,
		int SampleRate, int Channels, string FormatName, string MajorBrand,
		string AudioCodec, string VideoCodec);

	/// <summary>
	/// Creates a runtime for a single job and disposes it once that job ends.
	/// </summary>
	public async Task ProcessAsync(string toolId, string sourcePath, string temporaryOutputPath,
		MediaOptions options, Action<double> progress, CancellationToken token)
	{
		using var runtime = new VerifiedFfmpegRuntime(directory, token);
		await ProcessVerifiedAsync(toolId, sourcePath, temporaryOutputPath, options, progress, token, runtime).ConfigureAwait(false);
	}

	/// <summary>
	/// Lets a caller supply an already open runtime; its H264Encoder picks the video encoder for
	/// non-WebM outputs.
	/// </summary>
	public async Task ProcessVerifiedAsync(string toolId, string sourcePath, string temporaryOutputPath,
		MediaOptions options, Action<double> progress, CancellationToken token, VerifiedFfmpegRuntime runtime)
	{
		ArgumentNullException.ThrowIfNull(runtime);
		runtime.EnsureDirectory(directory); token.ThrowIfCancellationRequested();
		// Enum.IsDefined rejects integers cast to MediaFormat that have no named value.
		if (!CanProcess(toolId) || !Enum.IsDefined(options.Format))
			throw new UserOperationException("Ismeretlen médiaművelet vagy formátum.");
		var video = toolId.StartsWith("video.", StringComparison.Ordinal);
		var requestedAudioFormat = options.Format is MediaFormat.Mp3 or MediaFormat.M4a or MediaFormat.Aac or MediaFormat.Opus or MediaFormat.Ogg or MediaFormat.Wav or MediaFormat.Flac;
		// A single comparison catches both mismatches. For example, video.trim with Mp3 gives true
		// == true, and audio.extract with Mp4 gives false == false; both throw.
		if (video == requestedAudioFormat)
			throw new UserOperationException("Válasszon a művelethez illő videó- vagy hangformátumot.");
		if (toolId == "audio.compress" && options.Format is not (MediaFormat.Mp3 or MediaFormat.M4a or MediaFormat.Aac or MediaFormat.Opus or MediaFormat.Ogg))
			throw new UserOperationException("Hangtömörítéshez MP3, M4A, AAC, Opus vagy Ogg kimenet szükséges.");
		if (toolId == "video.resize" && (options.MaxWidth is < 2 or > 8192 || options.MaxHeight is < 2 or > 8192))
			throw new UserOperationException("A videó mérethatárai 2–8192 képpont közötti egész számok legyenek.");
		if (toolId == "video.fps" && options.Fps is < 1 or > 120)
			throw new UserOperationException("A képkockasebesség 1–120 közötti egész szám legyen.");
		if (toolId == "video.rotate" && options.Rotation is not (90 or 180 or 270))
			throw new UserOperationException("90, 180 vagy 270 fok választható.");
		ValidateAudioOptions(toolId, options);
		if (toolId == "audio.trim_silence" && !options.TrimLeadingSilence && !options.TrimTrailingSilence)
			throw new UserOperationException("Jelöld ki legalább az egyik szélt a csend levágásához.");
		// Bitrate, volume and time limits are checked for every tool, even tools that do not use
		// those values.
		if (options.VideoBitrateKbps is < 100 or > 100000 || options.AudioBitrateKbps is < 32 or > 320
			|| options.VolumePercent is < 0 or > 400
			|| !double.IsFinite(options.StartSeconds) || !double.IsFinite(options.DurationSeconds)
			|| options.StartSeconds < 0 || options.DurationSeconds < 0)
			throw new UserOperationException("Érvénytelen bitráta, hangerő vagy időtartam.");
		var source = Path.GetFullPath(sourcePath); var requestedOutput = Path.GetFullPath(temporaryOutputPath);
		var demuxer = Demuxer(Path.GetExtension(source));
		// Az FFmpeg csak az éppen létrehozás alatt álló fájlba ír. A szolgáltatás sikeres ellenőrzés
		// után építi fel egyetlen lépéssel a véglegesen nem létező névvel.
		var output = requestedOutput;
		// An existing output is rejected up front; the final move also refuses to overwrite.
		if (File.Exists(output)) throw new UserOperationException("A kimeneti fájl már létezik.");
		// The source stays open with FileShare.Read until the job ends, so other writers are
		// blocked. Its length is also the baseline for the compress size check, and 21474836480
		// bytes is 20 GiB.
		using var lease = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
		if (lease.Length <= 0L || lease.Length > 21474836480L)
			throw new UserOperationException("A médiafájl legfeljebb 20 GiB lehet és nem lehet üres.");
		var info = await Probe(source, demuxer, token).ConfigureAwait(false);
		if (video ? !info.Video : !info.Audio)
			throw new UserOperationException(video ? "A fájl nem tartalmaz videót." : "A fájl nem tartalmaz hangsávot.");
		// AAC output needs a sample rate from the fixed table and at most 6 bits per sample per
		// channel. The rate is the requested one for sample_rate, 48000 for normalize, and the
		// source rate otherwise.
		if (options.Format == MediaFormat.Aac)
		{
			var outputSampleRate = toolId == "audio.sample_rate" ? options.SampleRate : toolId == "audio.normalize" ? 48000 : info.SampleRate;
			var outputChannels = toolId == "audio.channels" ? options.AudioChannels : info.Channels;
			if (!new[] { 7350, 8000, 11025, 12000, 16000, 22050, 24000, 32000, 44100, 48000, 64000, 88200, 96000 }.Contains(outputSampleRate) || outputChannels <= 0)
				throw new UserOperationException("A forrás mintavételi frekvenciája nem támogatott AAC-hoz. Használja a mintavételi frekvencia módosítását, vagy válasszon WAV kimenetet.");
			// For example, 44100 Hz stereo allows 529,200 bit/s, shown as 529 kbit/s; 8000 Hz mono
			// allows 48 kbit/s, so 64 kbit/s is rejected.
			if (options.AudioBitrateKbps * 1000L > outputSampleRate * (long)outputChannels * 6L)
				throw new UserOperationException($"Ehhez a mintavételi frekvenciához és csatornaszámhoz legfeljebb {outputSampleRate * (long)outputChannels * 6L / 1000L} kbit/s AAC-bitráta használható. Csökkentse a bitrátát.");
		}
		var trim = toolId is "video.trim" or "audio.trim";
		// The start must lie before the end and the length must be positive; the end may exceed
		// the duration by 10 ms. With a 60 s source, start 50 and length 10.005 pass, while length
		// 10.02 fails.
		if (trim && (options.StartSeconds >= info.Duration
			|| options.DurationSeconds <= 0
			|| options.StartSeconds + options.DurationSeconds > info.Duration + 0.01))
			throw new UserOperationException("A kivágás kezdete és pozitív hossza a média időtartamán belül legyen.");
		progress(5);
		var audioFilter = await BuildAudioFilter(toolId, source, demuxer, info.Duration, options,
			progress, token).ConfigureAwait(false);
		// When an analysis pass ran, it has already reported up to 45, so encoding progress starts
		// there instead of at 5.
		var encodingStart = toolId is "audio.fade" or "audio.normalize" or "audio.trim_silence" ? 45d : 5d;
		token.ThrowIfCancellationRequested();
		// The -n flag makes ffmpeg refuse to overwrite. Progress key=value lines go to standard
		// output every 0.1 s and are parsed line by line below.
		var arguments = new List<string>
		{
			"-hide_banner", "-loglevel", "error",
			"-progress", "pipe:1", "-stats_period", "0.1", "-nostats", "-nostdin", "-n", "-protocol_whitelist", "file,pipe",
			"-f", demuxer, "-i", source
		};
		// -ss and -t come after -i, so they apply to the output. The "R" format with the invariant
		// culture keeps full precision and a '.' decimal separator.
		if (trim)
			arguments.AddRange(["-ss", options.StartSeconds.ToString("R", CultureInfo.InvariantCulture),
				"-t", options.DurationSeconds.ToString("R", CultureInfo.InvariantCulture)]);
		// Global metadata and chapters are dropped, and subtitle and data streams are excluded.
		arguments.AddRange(["-map_metadata", "-1", "-map_chapters", "-1", "-sn", "-dn"]);
		// Audio tools always carry sound; video tools carry it only if the source has audio and
		// the tool is not remove_audio, because && binds tighter than ||.
		var sound = !video || info.Audio && toolId != "video.remove_audio";
		if (video)
		{
			// Each branch ends with a comma so it chains into the pad filter. Resize rounds the
			// limits down to even and never upscales, e.g. 1281 becomes 1280; pad then turns odd
			// frames such as 1279x721 into 1280x722. The 180 degree case flips both axes.
			var filter = toolId == "video.resize"
				? $"scale=w='min(iw,{options.MaxWidth / 2 * 2})':h='min(ih,{options.MaxHeight / 2 * 2})':force_original_aspect_ratio=decrease:force_divisible_by=2,"
				: toolId == "video.fps"
					? $"fps={options.Fps}," : toolId == "video.rotate"
						// 90 fok az óramutató járásával egyező irány; annak tükrözött párja a 270 fok.
						? (options.Rotation == 90 ? "transpose=1," : options.Rotation == 180 ? "hflip,vflip," : "transpose=2,") : "";
				// A H.264 és a VP9 is páros méretű képkockát vár el.
			var videoFilter = filter + "pad=ceil(iw/2)*2:ceil(ih/2)*2";
			// Only the first video stream is mapped. WebM uses VP9, and every other video format
			// uses the runtime's H.264 encoder.
			arguments.AddRange(["-map", "0:v:0", "-vf", videoFilter,
				"-pix_fmt", "yuv420p", "-c:v", options.Format == MediaFormat.Webm ? "libvpx-vp9" : runtime.H264Encoder,
				"-b:v", $"{options.VideoBitrateKbps}k"]);
			// libvpx speed and quality settings applied only to VP9.
			if (options.Format == MediaFormat.Webm) arguments.AddRange(["-deadline", "good", "-cpu-used", "4"]);
		}
		else arguments.Add("-vn");
		if (sound)
		{
			// WebM and Opus both use libopus; any format not named here falls back to aac.
			var codec = options.Format switch
			{ MediaFormat.Wav => "pcm_s16le", MediaFormat.Flac => "flac", MediaFormat.Mp3 => "libmp3lame",
				MediaFormat.Webm or MediaFormat.Opus => "libopus", MediaFormat.Ogg => "libvorbis", _ => "aac" };
			arguments.AddRange(["-map", "0:a:0", "-c:a", codec]);
			// The lossless PCM and FLAC outputs take no bitrate.
			if (options.Format is not (MediaFormat.Wav or MediaFormat.Flac))
				arguments.AddRange(["-b:a", $"{options.AudioBitrateKbps}k"]);
			if (options.Format == MediaFormat.Aac)
				arguments.AddRange(["-profile:a", "aac_low"]);
			if (toolId == "audio.volume")
				arguments.AddRange(["-af", "volume=" + (options.VolumePercent / 100d).ToString("R", CultureInfo.InvariantCulture)]);
			// audioFilter is non-null only for fade, normalize and trim_silence, so it never adds
			// a second -af alongside the volume filter.
			if (audioFilter is not null) arguments.AddRange(["-af", audioFilter]);
			if (toolId == "audio.channels") arguments.AddRange(["-ac", options.AudioChannels.ToString(CultureInfo.InvariantCulture)]);
			// Normalize always resamples to 48000 Hz, matching the earlier AAC check and the
			// output verification below.
			if (toolId is "audio.sample_rate" or "audio.normalize")
				arguments.AddRange(["-ar", (toolId == "audio.normalize" ? 48000 : options.SampleRate).ToString(CultureInfo.InvariantCulture)]);
		}
		else arguments.Add("-an");
		// Picks the muxer: M4a uses ipod, Aac uses raw adts, and any other format uses its
		// lowercased name, e.g. Mp4 gives "mp4".
		var formatArgument = options.Format switch { MediaFormat.Mkv => "matroska", MediaFormat.M4a => "ipod", MediaFormat.Opus => "opus", MediaFormat.Aac => "adts", _ => options.Format.ToString().ToLowerInvariant() };
		// faststart moves the MP4/MOV index to the front of the file after encoding.
		if (options.Format is MediaFormat.Mp4 or MediaFormat.M4a or MediaFormat.Mov)
			arguments.AddRange(["-movflags", "+faststart"]);
		/* Kizárólag ehhez a feldolgozáshoz lefoglalt, véletlenszerű nevű könyvtár. */
		var privateDirectory = Path.Combine(Path.GetDirectoryName(requestedOutput)!,
			".ffmpeg-" + Guid.NewGuid().ToString("N"));
		// The random directory name keeps concurrent jobs writing into the same folder apart.
		Directory.CreateDirectory(privateDirectory);
		output = Path.Combine(privateDirectory, "result" + GetSuffix(toolId, options));
		// The output path must be the last argument, preceded by its forced muxer.
		arguments.AddRange(["-f", formatArgument, output]);
		// ownsOutput tells the finally block whether the file in the private directory still has
		// to be deleted; it is cleared only after the move succeeds.
		var ownsOutput = false;
		try
		{
			ownsOutput = true;
			var lastProgress = encodingStart;
			// Progress is measured against the trimmed length when trimming, otherwise against the
			// full probed duration.
			var effectiveDuration = trim ? options.DurationSeconds : info.Duration;
			var result = await runner.RunAsync(new ProcessRequest(executable, arguments, TimeSpan.FromHours(24),
				null, 8192, StandardOutputLine: line =>
				{
					if (line.StartsWith("out_time_us=", StringComparison.Ordinal)
						&& long.TryParse(line.AsSpan("out_time_us=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var microseconds)
						&& microseconds >= 0)
					{
						// For example, with encodingStart 5, a 100 s duration and
						// out_time_us=50000000, progress is 5 + 89 * 0.5 = 49.5. It is clamped to
						// 94 and reported only when it rises.
						var value = Math.Clamp(encodingStart + (94 - encodingStart) * (microseconds / 1_000_000d / effectiveDuration), encodingStart, 94);
						if (value > lastProgress)
						{
							lastProgress = value;
							progress(value);
						}
					}
				}), token).ConfigureAwait(false);
			// A zero exit code alone is not enough; the file must also exist and be non-empty.
			if (result.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
				throw new UserOperationException("A médiamotor nem tudta elkészíteni a kimenetet. Ellenőrizze a formátumot és a beállításokat.");
			token.ThrowIfCancellationRequested(); progress(95);
			// The output is probed with the demuxer for its own suffix, so it must pass the same
			// 40 megapixel and 24 hour limits as the source.
			var outputInfo = await Probe(output, Demuxer(GetSuffix(toolId, options)), token).ConfigureAwait(false);
			// The output must have exactly the expected tracks: video only for video tools, and
			// audio exactly when sound was mapped.
			if (video != outputInfo.Video || sound != outputInfo.Audio)
				throw new UserOperationException("A kimeneti médiasávok ellenőrzése sikertelen.");
			// AAC output must be a raw aac stream. MOV output must list mov among its formats,
			// carry the qt brand and H.264 video, and use AAC audio if it has sound.
			if ((options.Format == MediaFormat.Aac && (outputInfo.FormatName != "aac" || outputInfo.AudioCodec != "aac"))
				|| (options.Format == MediaFormat.Mov && (!outputInfo.FormatName.Split(',').Contains("mov") || outputInfo.MajorBrand.Trim() != "qt"
					|| outputInfo.VideoCodec != "h264" || (sound && outputInfo.AudioCodec != "aac"))))
				throw new UserOperationException("A kimenet nem a kért MOV vagy AAC formátumban készült; nem mentettük el.");
			// Checks that the encoder kept the requested channel count or sample rate, and 48000
			// Hz for normalize.
			if (toolId == "audio.channels" && outputInfo.Channels != options.AudioChannels
				|| toolId == "audio.sample_rate" && outputInfo.SampleRate != options.SampleRate
				|| toolId == "audio.normalize" && outputInfo.SampleRate != 48000)
				throw new UserOperationException("A kodek nem tartotta meg a kért csatornaszámot vagy mintavételi frekvenciát. Válasszon WAV vagy FLAC formátumot.");
			// A compress result must be strictly smaller than the source file.
			if (toolId is "video.compress" or "audio.compress" && new FileInfo(output).Length >= lease.Length)
				throw new UserOperationException("A választott bitrátával nem készült kisebb médiafájl. Csökkentse a bitrátát.");
			token.ThrowIfCancellationRequested();
			progress(99);
			// The move never overwrites; if the target appeared meanwhile it throws, and the
			// finally block deletes the temporary file.
			File.Move(output, requestedOutput, false);
			ownsOutput = false;
		}
		finally
		{
			if (ownsOutput && File.Exists(output)) File.Delete(output);
			// The directory is deleted non-recursively, so this succeeds once the result has been
			// moved away or deleted.
			Directory.Delete(privateDirectory);
		}
	}

	/// <summary>
	/// Round-trip invariant formatting for values inserted into filter strings.
	/// </summary>
	private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

	/// <summary>
	/// Each check applies only to its own tool id, so options for other tools are ignored.
	/// </summary>
	private static void ValidateAudioOptions(string id, MediaOptions o)
	{
		// Both fades must be non-negative and their sum must lie in (0, 86400] seconds.
		if (id == "audio.fade"
			&& (!double.IsFinite(o.FadeInSeconds) || !double.IsFinite(o.FadeOutSeconds)
				|| o.FadeInSeconds < 0 || o.FadeOutSeconds < 0
				|| o.FadeInSeconds + o.FadeOutSeconds is <= 0 or > 86400))
			throw new UserOperationException("A be- és lekeverés nem negatív idő legyen; legalább az egyik legyen pozitív.");
		if (id == "audio.normalize" && (!double.IsFinite(o.TargetLufs) || o.TargetLufs is < -30 or > -10))
			throw new UserOperationException("A célhangosság −30 és −10 LUFS között legyen.");
		if (id == "audio.trim_silence" && (!double.IsFinite(o.SilenceThresholdDb) || o.SilenceThresholdDb is < -80 or > -20
			|| !double.IsFinite(o.SilenceMinimumSeconds) || o.SilenceMinimumSeconds is < 0.05 or > 10))
			throw new UserOperationException("A csendküszöb −80…−20 dB, a minimális csend 0,05–10 másodperc legyen.");
		if (id == "audio.channels" && o.AudioChannels is not (1 or 2))
			throw new UserOperationException("Monó vagy sztereó kimenet választható.");
		// The sample rate must come from the allowed list, and Opus output accepts only 48000 Hz.
		if (id == "audio.sample_rate" && (!new[] { 8000, 16000, 22050, 24000, 32000, 44100, 48000, 96000 }.Contains(o.SampleRate) || o.Format == MediaFormat.Opus && o.SampleRate != 48000))
			throw new UserOperationException("Válasszon támogatott mintavételi frekvenciát. Opus kimenetnél 48000 Hz szükséges.");
	}

	/// <summary>
	/// Decodes the first audio stream to the null muxer, measures its real length and, if needed,
	/// loudness or silence, then returns the -af chain for the encode. It returns null for other
	/// tools.
	/// </summary>
	private async Task<string?> BuildAudioFilter(string id, string source, string demuxer, double duration,
		MediaOptions o, Action<double> progress, CancellationToken token)
	{
		if (id is not ("audio.fade" or "audio.normalize" or "audio.trim_silence")) return null;
		var prefix = id == "audio.normalize"
			? "asetpts=PTS-STARTPTS,loudnorm=I=" + Number(o.TargetLufs) + ":TP=-1.5:LRA=11:print_format=json"
			: id == "audio.trim_silence"
				? "asetpts=PTS-STARTPTS,silencedetect=n=" + Number(o.SilenceThresholdDb) + "dB:d=" + Number(o.SilenceMinimumSeconds)
				: "asetpts=PTS-STARTPTS";
		var measuredMicroseconds = 0L;
		var analysisProgress = 5;
		// Log level info is needed because silencedetect and the loudnorm JSON print to standard
		// error. Both streams are capped at 4 MiB, and a truncated standard error is rejected.
		var result = await runner.RunAsync(new ProcessRequest(executable,
			["-hide_banner", "-loglevel", "info", "-nostdin", "-nostats", "-progress", "pipe:1", "-protocol_whitelist", "file,pipe", "-f", demuxer, "-i", source,
				"-map", "0:a:0", "-vn", "-sn", "-dn", "-af", prefix, "-f", "null", "-"], TimeSpan.FromHours(24),
			null, 4194304, StandardErrorLineLimit: 4194304, StandardOutputLine: line =>
			{
				if (line.StartsWith("out_time_us=", StringComparison.Ordinal)
					&& long.TryParse(line.AsSpan("out_time_us=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var us))
				{
					measuredMicroseconds = Math.Max(measuredMicroseconds, us);
					// For example, a 200 s duration with 100 s decoded gives 5 + 39 * 0.5 = 24.5,
					// reported as 24. The value never exceeds 44 here; 45 follows after the pass.
					var value = (int)Math.Clamp(5 + 39d * (measuredMicroseconds / 1_000_000d / duration), 5, 44);
					if (value > analysisProgress) { analysisProgress = value; progress(value); }
				}
			}), token).ConfigureAwait(false);
		// The decoded length must be positive and at most 24 hours.
		if (result.ExitCode != 0 || result.StandardErrorTruncated
			|| measuredMicroseconds is <= 0 or > 86_400_000_000L)
			throw new UserOperationException("A hang mérése nem sikerült, túl hosszú, vagy túl sok csendes szakaszt tartalmaz.");
		// From here on, the decoded length replaces the probed duration for fade placement and
		// silence detection at the end.
		duration = measuredMicroseconds / 1_000_000d;
		progress(45);
		token.ThrowIfCancellationRequested();
		if (id == "audio.fade")
		{
			// With a 10 s track, fade-in 3 and fade-out 4 give fade-out st=6:d=4; a sum of 11 is
			// rejected.
			if (o.FadeInSeconds + o.FadeOutSeconds > duration)
				throw new UserOperationException("A két átmenet összege nem haladhatja meg a hang hosszát.");
			var parts = new List<string> { "asetpts=PTS-STARTPTS" };
			if (o.FadeInSeconds > 0) parts.Add("afade=t=in:st=0:d=" + Number(o.FadeInSeconds));
			if (o.FadeOutSeconds > 0) parts.Add("afade=t=out:st=" + Number(duration - o.FadeOutSeconds) + ":d=" + Number(o.FadeOutSeconds));
			return string.Join(',', parts);
		}
		if (id == "audio.normalize")
		{
			// loudnorm prints its JSON last, so the last braces enclose the measurement object.
			var start = result.StandardError.LastIndexOf('{'); var end = result.StandardError.LastIndexOf('}');
			if (start < 0 || end < start) throw new UserOperationException("A hangosságmérés eredménye hiányzik.");
			using var json = JsonDocument.Parse(result.StandardError[start..(end + 1)]);
			// Each field arrives as a string and must parse to a finite value within its range.
			static double Measurement(JsonDocument document, string key, double low, double high)
			{
				if (!document.RootElement.TryGetProperty(key, out var value)
					|| !double.TryParse(value.GetString(), NumberStyles.Float,
						CultureInfo.InvariantCulture, out var measured)
					|| !double.IsFinite(measured) || measured < low || measured > high)
					throw new UserOperationException("A hang túl rövid, néma vagy nem mérhető megbízhatóan a normalizáláshoz.");
				return measured;
			}
			var measuredInput = Measurement(json, "input_i", -99, 0);
			var measuredPeak = Measurement(json, "input_tp", -99, 99);
			var measuredRange = Measurement(json, "input_lra", 0, 99);
			var measuredThreshold = Measurement(json, "input_thresh", -99, 0);
			var measuredOffset = Measurement(json, "target_offset", -99, 99);
			// The second pass reuses the measured values with linear=true.
			return $"asetpts=PTS-STARTPTS,loudnorm=I={Number(o.TargetLufs)}:TP=-1.5:LRA=11:measured_I={Number(measuredInput)}:measured_TP={Number(measuredPeak)}:measured_LRA={Number(measuredRange)}:measured_thresh={Number(measuredThreshold)}:offset={Number(measuredOffset)}:linear=true";
		}
		// Start with no trimming: keep everything from 0 to the decoded length, with no open
		// silence.
		var startSilence = 0.0; var actualEnd = duration; double? pendingStart = null;
		// Matches silencedetect log lines with an optional Parsed_ prefix and instance index; the
		// match has a one-second timeout.
		foreach (Match item in Regex.Matches(result.StandardError,
			@"^\[(?:Parsed_)?silencedetect(?:_[0-9]+)? @ (?:0x)?[0-9a-fA-F]+\] silence_(start|end):\s*([0-9.]+)",
			RegexOptions.CultureInvariant | RegexOptions.Multiline, TimeSpan.FromSeconds(1)))
		{
			var markerTime = double.Parse(item.Groups[2].Value, CultureInfo.InvariantCulture);
			if (item.Groups[1].Value == "start") pendingStart = markerTime;
			else if (pendingStart is { } beginning)
			{
				// A silence starting at 0, within 1 µs, sets where the leading trim ends.
				if (beginning <= 0.000001) startSilence = markerTime;
				// A silence ending at the stream end, within 10 µs, sets where the kept audio
				// ends.
				if (markerTime >= duration - 0.00001) actualEnd = beginning;
				pendingStart = null;
			}
		}
		// A silence start without an end runs to the end of the stream. For example, with a 30 s
		// track, 0 to 1.2 and an open start at 28.5 give atrim=start=1.2:end=28.5.
		if (pendingStart is { } unfinished) actualEnd = unfinished;
		// This check runs before the edge flags are applied, so a fully silent track is rejected
		// even when only one edge is selected.
		if (actualEnd - startSilence < 0.01)
			throw new UserOperationException("A megadott küszöbnél a teljes hangsáv csendes; nem készült üres kimenet.");
		if (!o.TrimLeadingSilence) startSilence = 0;
		if (!o.TrimTrailingSilence) actualEnd = duration;
		// Timestamps are reset again after atrim so the output starts at zero.
		return $"asetpts=PTS-STARTPTS,atrim=start={Number(startSilence)}:end={Number(actualEnd)},asetpts=PTS-STARTPTS";
	}
}
