/*
 * Inspects a local media file by running ffprobe with a fixed argument list and turning its
 * compact JSON report into a MediaInspectionResult. InspectAsync either builds and disposes a
 * verified runtime snapshot first or, when a runner was injected, goes straight to
 * InspectCoreAsync. InspectCoreAsync captures the file, holds a verified read handle while the
 * tool runs, rejects oversized or failed output, and hands the text to Parse. Parse and its
 * helpers bound every field, turning missing, "N/A" or out-of-range values into null.
 * ParseInspection separately accepts a report for checking a produced file.
 */
using System.Text;
using System.Globalization;
using System.Text.Json;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Media;

/// <summary>Reports decoded media streams through a bounded ffprobe invocation.</summary>
public sealed class MediaInspectionService
{
    /// <summary>
    /// Passed to the runner as its output cap and checked again against the returned text;
    /// ParseInspection rejects longer input against the same value.
    /// </summary>
    private const int OutputLimit = 262_144;
    private readonly string executable;
    private readonly string directory;
    private readonly bool verifyRuntime;
    /// <summary>
    /// Supplying a runner through the public constructor also sets verifyRuntime to false, so
    /// InspectAsync then skips runtime verification.
    /// </summary>
    private readonly Func<Core.Engines.ProcessRequest, CancellationToken, Task<Core.Engines.ProcessResult>> run;

    /// <summary>Initializes the service.</summary>
    public MediaInspectionService(string? engineDirectory = null) : this(
        engineDirectory, new Core.Engines.ProcessRunner().RunAsync, true)
    { }

    /// <summary>Initializes the service with an injectable process boundary.</summary>
    public MediaInspectionService(
        string? engineDirectory,
        Func<Core.Engines.ProcessRequest, CancellationToken, Task<Core.Engines.ProcessResult>> runner)
        : this(engineDirectory, runner, false)
    { }

    /// <summary>
    /// Only the parameterless constructor passes true for verifyRuntime; a null engineDirectory
    /// falls back to the current runtime's FFmpeg directory.
    /// </summary>
    private MediaInspectionService(
        string? engineDirectory,
        Func<Core.Engines.ProcessRequest, CancellationToken, Task<Core.Engines.ProcessResult>> runner,
        bool verifyRuntime)
    {
        // Resolved once to an absolute path, so the executable, the tool's working directory and
        // the directory handed to EnsureDirectory all name the same folder.
        directory = Path.GetFullPath(
            engineDirectory ?? RuntimeComponentPaths.Current.FfmpegDirectory);
        executable = Path.Combine(directory, "ffprobe.exe");
        this.run = runner ?? throw new ArgumentNullException(nameof(runner));
        this.verifyRuntime = verifyRuntime;
    }

    /// <summary>Runs the tool without shell interpretation and parses its compact JSON.</summary>
    public async Task<MediaInspectionResult> InspectAsync(
        string sourcePath, CancellationToken token = default)
    {
        // With verification, the using declaration keeps the fresh runtime snapshot alive until
        // the awaited inspection has completed, then disposes it.
        if (!verifyRuntime) return await InspectCoreAsync(sourcePath, token).ConfigureAwait(false);
        using VerifiedFfmpegRuntime runtime = new(directory, token);
        return await InspectVerifiedAsync(sourcePath, runtime, token).ConfigureAwait(false);
    }

    /// <summary>Inspects media using the caller's already verified runtime snapshot.</summary>
    public Task<MediaInspectionResult> InspectVerifiedAsync(
        string sourcePath, VerifiedFfmpegRuntime runtime, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        // The caller's snapshot is checked against this service's directory before the tool is
        // started from that directory.
        runtime.EnsureDirectory(directory);
        return InspectCoreAsync(sourcePath, token);
    }

    private async Task<MediaInspectionResult> InspectCoreAsync(
        string sourcePath, CancellationToken token)
    {
        // The extension is read from the full path and Demuxer throws for unsupported types before
        // any file is opened.
        sourcePath = Path.GetFullPath(sourcePath);
        string extension = Path.GetExtension(sourcePath);
        string demuxer = Demuxer(extension);
        ExpectedMediaFile? expected = ExpectedMediaFile.Capture(
            sourcePath, DisplayText.PathTooLong());
        // If VerifyOpened throws, the handle is disposed here; otherwise it stays open until the
        // runner returns.
        FileStream? locked = expected!.OpenVerifiedRead(
            Messages.MediaChanged, DisplayText.PathOperationUnavailable());
        try
        {
            expected.VerifyOpened(
                locked!, Messages.MediaChanged, DisplayText.PathOperationUnavailable());
        }
        catch
        {
            locked?.Dispose();
            throw;
        }

        // Forcing the demuxer with -f makes the tool read the file as the type its extension
        // names. The run has a one-minute timeout, the engine directory as its working directory,
        // and bounded output.
        Core.Engines.ProcessRequest request = new(executable,
        [
            "-hide_banner", "-v", "error", "-probesize", MediaSafetyLimits.ProbeSize, "-analyzeduration", "+1800000000",
            "-f", demuxer, "-print_format", "json=c=1", "-show_format", "-show_streams", "-i", sourcePath,
        ], TimeSpan.FromMinutes(1), directory, OutputLimit, StandardErrorLineLimit: 16 * 1024);
        // The verified handle stays open, shared only with readers, until the tool has finished, so
        // the checked file cannot be changed while the tool reads it by its path (a pipe would hide
        // the length of mp3, wav, ogg, opus, aac, ts and mpg files).
        Core.Engines.ProcessResult result;
        // The finally block releases the handle even when the runner throws or the token is
        // cancelled.
        try { result = await run(request, token).ConfigureAwait(false); }
        finally { locked?.Dispose(); }
        // A truncation flag or excess length rejects the whole report instead of parsing partial
        // JSON.
        if (result.StandardOutputTruncated || result.StandardErrorTruncated || result.StandardOutput.Length > OutputLimit ||
            result.StandardError.Length > 32 * 1024)
            throw new UserOperationException("A médiainformáció terjedelme biztonsági korlátot lépte túl.");
        // A nonzero exit or blank output is logged under "media-inspection" before the user-facing
        // exception is thrown.
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            LocalCommandLog.Write(result, "media-inspection");
            throw new UserOperationException("A médiafájl nem olvasható biztonságosan, vagy nem formátumazonosítható.");
        }

        // The file size comes from the captured snapshot, not from the tool's report.
        return Parse(sourcePath, expected.Length, result.StandardOutput);
    }

    /// <summary>
    /// Matching ignores case, so ".MP4" gives "mov" and ".Opus" gives "ogg". Any other extension,
    /// including an empty one, throws.
    /// </summary>
    internal static string Demuxer(string extension) => extension.ToLowerInvariant() switch
    {
        ".mp4" or ".m4a" or ".mov" or ".m4v" or ".m4b" or ".3gp" => "mov",
        ".mkv" or ".webm" => "matroska",
        ".mp3" => "mp3", ".wav" => "wav", ".flac" => "flac", ".ogg" or ".opus" or ".oga" => "ogg",
        ".aac" => "aac", ".avi" => "avi", ".wmv" or ".wma" => "asf", ".flv" => "flv",
        ".mpeg" or ".mpg" => "mpeg", ".ts" => "mpegts",
        _ => throw new UserOperationException("Ez a médiakonténer nem támogatott. Lejátszási listák és internetes címek nem vizsgálhatók."),
    };

    /// <summary>
    /// Requires a "streams" array of 1 to 128 entries and a "format" object. A JsonException raised
    /// by Text for a malformed field is not caught here.
    /// </summary>
    private static MediaInspectionResult Parse(string path, long length, string text)
    {
        using JsonDocument document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 });
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("streams", out JsonElement streams) || streams.ValueKind != JsonValueKind.Array ||
            streams.GetArrayLength() is < 1 or > 128 || !root.TryGetProperty("format", out JsonElement format) ||
            format.ValueKind != JsonValueKind.Object)
            throw new UserOperationException("Nem található olvasható médiasáv, vagy a fájl több mint 128 sávot tartalmaz.");

        List<MediaStreamInformation> values = new();
        HashSet<int> indexes = new();
        foreach (JsonElement stream in streams.EnumerateArray())
        {
            // Each stream must carry a nonnegative integer index, and a repeated index rejects the
            // whole report.
            int? index = Integer(stream, "index", 0, int.MaxValue) ??
                throw new UserOperationException("Egy médiasáv azonosítója hiányzik.");
            if (!indexes.Add(index.Value)) throw new UserOperationException("A médiasávok azonosítói nem egyediek.");
            // A stream without codec_type is still listed as "unknown" but does not satisfy the
            // video-or-audio check below.
            string kind = Text(stream, "codec_type") ?? "unknown";
            // Only an attached_pic value of exactly 1 marks cover art. A missing disposition, or
            // any value that Integer turns into null, counts as not attached.
            bool attached = stream.TryGetProperty("disposition", out JsonElement disposition) &&
                Integer(disposition, "attached_pic", 0, 1) == 1;
            // The raw sample depth is preferred. If it is absent, "0" or otherwise outside 1 to
            // 128, bits_per_sample is used, so raw "0" with "16" gives 16.
            int? bits = Integer(stream, "bits_per_raw_sample", 1, 128) ?? Integer(stream, "bits_per_sample", 1, 128);
            values.Add(new(index.Value, kind, Text(stream, "codec_name") ?? "unknown",
                Text(stream, "profile"), Integer(stream, "width", 1, 1_000_000),
                Integer(stream, "height", 1, 1_000_000), Text(stream, "pix_fmt"),
                FrameRate(Text(stream, "avg_frame_rate")),
                Integer(stream, "sample_rate", 1, 10_000_000), Integer(stream, "channels", 1, 1024),
                Text(stream, "channel_layout"), bits,
                Whole(stream, "bit_rate", 1, 1_000_000_000_000),
                Number(stream, "duration", 0, 1_000_000_000), attached));
        }
        // An attached picture counts as video here, even though HasVideo on the result excludes
        // it.
        if (!values.Any(row => row.Kind is "video" or "audio"))
            throw new UserOperationException("A fájl nem tartalmaz videó- vagy hangsávot.");
        return new(path, length, Text(format, "format_name") ?? "Ismeretlen", Text(format, "format_long_name"),
            Number(format, "duration", 0, 1_000_000_000), Whole(format, "bit_rate", 1, 1_000_000_000_000),
            values.AsReadOnly());
    }

    /// <summary>
    /// Strings and numbers are both read as text, so 128000 and "128000" give the same value.
    /// Booleans, objects and arrays throw, as do values over 512 characters or with control
    /// characters.
    /// </summary>
    private static string? Text(JsonElement owner, string property)
    {
        if (!owner.TryGetProperty(property, out JsonElement value) || value.ValueKind == JsonValueKind.Null) return null;
        string? raw = value.ValueKind == JsonValueKind.String ? value.GetString() :
            value.ValueKind == JsonValueKind.Number ? value.GetRawText() : throw new JsonException();
        if (string.IsNullOrWhiteSpace(raw) || raw == "N/A") return null;
        if (raw.Length > 512 || raw.Any(char.IsControl)) throw new JsonException();
        return raw;
    }

    /// <summary>
    /// Unparseable, non-finite or out-of-range values give null rather than throwing; for example,
    /// a duration of "-1.5" gives null.
    /// </summary>
    private static double? Number(JsonElement owner, string property, double minimum, double maximum)
    {
        string? text = Text(owner, property);
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
            double.IsFinite(value) && value >= minimum && value <= maximum ? value : null;
    }

    private static long? Whole(JsonElement owner, string property, long minimum, long maximum)
    {
        string? text = Text(owner, property);
        // Only integer syntax is accepted, so "1.5e3" gives null.
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) &&
            value >= minimum && value <= maximum ? value : null;
    }

    private static int? Integer(JsonElement owner, string property, int minimum, int maximum)
    {
        long? value = Whole(owner, property, minimum, maximum);
        // The cast cannot overflow because Whole was called with int bounds.
        return value.HasValue ? (int)value.Value : null;
    }

    /// <summary>
    /// "30000/1001" gives about 29.97. Text without exactly one slash, a denominator of zero or
    /// less, or a result of zero such as "0/1" gives null.
    /// </summary>
    private static double? FrameRate(string? text)
    {
        string[]? parts = text?.Split('/');
        if (parts is null || parts.Length != 2 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double top) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double bottom) || bottom <= 0)
            return null;
        double value = top / bottom;
        return double.IsFinite(value) && value > 0 && value <= 1_000_000 ? value : null;
    }

    /// <summary>
    /// Parses an ffprobe JSON report for checking a produced file; anything that is not a bounded
    /// JSON object with a "streams" array gives null.
    /// </summary>
    internal static JsonDocument? ParseInspection(string json)
    {
        // Blank, overlong or invalid JSON gives null. A returned document belongs to the caller,
        // who must dispose it.
        if (string.IsNullOrWhiteSpace(json) || json.Length > OutputLimit) return null;
        JsonDocument document;
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException) { return null; }
        if (document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty("streams", out JsonElement streams) && streams.ValueKind == JsonValueKind.Array)
            return document;
        // A document parsed in the wrong shape is disposed here, since the caller never receives
        // it.
        document.Dispose();
        return null;
    }
}
