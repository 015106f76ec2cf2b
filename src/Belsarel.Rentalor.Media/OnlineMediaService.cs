namespace Belsarel.Rentalor.Media;

using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;
using System.Globalization;
using System.Text.Json;

public sealed partial class OnlineMediaService : IOnlineMediaService
{
    private static readonly HashSet<string> audioFormats = new(StringComparer.OrdinalIgnoreCase)
    { "mp3", "m4a", "wav", "flac", "opus", "vorbis" };

    private static readonly HashSet<string> imageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".png", ".webp", ".avif" };

    /// <summary>
    /// 4 MiB = 4,194,304 characters of JSON from the inspection run.
    /// </summary>
    private const int JsonLimit = 4 * 1024 * 1024;
    /// <summary>
    /// 20 GiB = 21,474,836,480 bytes, used for the progress check, the --max-filesize option and
    /// the final length check.
    /// </summary>
    private const long MaximumDownloadBytes = 20L * 1024 * 1024 * 1024;
    private readonly string? ytDlp;
    private readonly string? ffmpeg;
    private readonly Func<ProcessRequest, CancellationToken, Task<ProcessResult>> run;

    public OnlineMediaService(
        string? ytDlpPath = null,
        string? ffmpegPath = null,
        Func<ProcessRequest, CancellationToken, Task<ProcessResult>>? processRunner = null)
    {
        ytDlp = NormalizeExplicit(ytDlpPath, nameof(ytDlpPath)) ?? OnlineEngineLocator.FindYtDlp();
        ffmpeg = NormalizeExplicit(ffmpegPath, nameof(ffmpegPath)) ?? OnlineEngineLocator.FindFfmpeg();
        run = processRunner ?? new ProcessRunner().RunAsync;
    }

    public async Task<OnlineMediaInfo> InspectAsync(string url, CancellationToken token = default)
    {
        var address = ValidateUrl(url);
        var executable = RequireYtDlp();
        token.ThrowIfCancellationRequested();
        var arguments = BaseArguments();
        // "--" ends option parsing, so the address is always read as a positional URL.
        arguments.AddRange(["--skip-download", "--dump-single-json", "--", address]);
        try
        {
            var result = await run(new(executable, arguments, TimeSpan.FromSeconds(60),
                Path.GetDirectoryName(executable), JsonLimit), token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Truncated or oversized output is refused instead of parsing partial JSON.
            if (result.ExitCode != 0 || result.StandardOutputTruncated || result.StandardOutput.Length > JsonLimit)
                throw new UserOperationException(
                    "Az online média adatai nem érhetők el. A cím, a webhely vagy a média hozzáférése nem támogatott.");
            return ParseInfo(result.StandardOutput);
        }
        catch (OperationCanceledException) { throw; }
        catch (UserOperationException) { throw; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new UserOperationException(
                "Az online média vizsgálata nem sikerült. Ellenőrizd a címet és a yt-dlp telepítését.");
        }
    }

    public async Task<string> DownloadAsync(string url, string outputFolder, string outputName,
        OnlineDownloadOptions options, IProgress<double>? progress = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        var address = ValidateUrl(url);
        var executable = RequireYtDlp();
        var folder = ValidateOutputFolder(outputFolder);
        // The URL is inspected again, so a chosen format id is checked against the formats
        // available right now.
        var info = await InspectAsync(address, token).ConfigureAwait(false);
        var name = OutputNamePolicy.Validate(outputName) ?? SafeOutputName(info.Title);
        var selected = SelectFormat(info, options.SelectedFormatId);
        var selector = CreateFormatSelector(selected, options);
        if (options.Mode == OnlineDownloadMode.AudioOnly && ffmpeg is null)
            throw new UserOperationException("A csak hang letöltéséhez FFmpeg szükséges.");
        if (options.Mode == OnlineDownloadMode.AudioOnly && !audioFormats.Contains(options.AudioFormat))
            throw new UserOperationException("Hangformátumként MP3, M4A, WAV, FLAC, Opus vagy Vorbis választható.");

        // The staging folder sits inside the output folder, so the final File.Move stays on the
        // same volume. The GUID name keeps parallel downloads into one folder apart.
        var temporary = Path.Combine(folder, ".belsarel-online-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        string? producedPath = null;
        var progressGate = new object();
        var lastProgress = 0d;
        void Report(double value)
        {
            value = Math.Clamp(value, 0, 99);
            lock (progressGate)
            {
                // Progress only ever moves forward. Lower or repeated values are dropped, and the
                // lock keeps the compare-and-store atomic if lines arrive from more than one
                // thread. The clamp to 99 means 100 is only reported after the final move
                // succeeds.
                if (value <= lastProgress) return;
                lastProgress = value;
            }
            progress?.Report(value);
        }
        void Parse(string line)
        {
            const string marker = "BELSAREL_OUTPUT|";
            if (line.StartsWith(marker, StringComparison.Ordinal))
            {
                // The output line is JSON-encoded by the %(filepath)j template, so it is
                // deserialized. A malformed value leaves null, and the produced file is then found
                // by scanning the temporary folder.
                try { producedPath = JsonSerializer.Deserialize<string>(line[marker.Length..]); }
                catch (JsonException) { producedPath = null; }
                return;
            }
            const string prefix = "BELSAREL_PROGRESS|";
            if (!line.StartsWith(prefix, StringComparison.Ordinal)) return;
            var values = line[prefix.Length..].Split('|');
            if (values.Length != 6) return;
            if (values[5].Equals("finished", StringComparison.OrdinalIgnoreCase)) { Report(92); return; }
            var downloaded = Number(values[0]);
            // The exact total is preferred, falling back to the estimate. Placeholder text for a
            // missing field does not parse, so it becomes null.
            var total = Number(values[1]) ?? Number(values[2]);
            // This throw escapes the line callback. When the runner propagates it, the
            // UserOperationException clause around the run call rethrows it unchanged instead of
            // the generic failure message.
            if (downloaded is > MaximumDownloadBytes)
                throw new UserOperationException("A letöltés meghaladja a 20 GiB korlátot.");
            // The byte download maps to 0–90, "finished" to 92, a clean exit to 95 and the
            // completed move to 100. For example, 450 of 1000 bytes reports 40.5.
            if (downloaded is { } amount && total is > 0)
            { Report(amount * 90.0 / total.Value); return; }
            var fragment = Number(values[3]);
            var fragmentCount = Number(values[4]);
            if (fragment is not null && fragmentCount is > 0) Report(fragment.Value * 90.0 / fragmentCount.Value);
        }

        try
        {
            var arguments = BaseArguments();
            if (ffmpeg is not null) arguments.AddRange(["--ffmpeg-location", ffmpeg]);
            arguments.AddRange(["--format", selector, "--no-overwrites", "--no-mtime",
                "--no-write-info-json", "--no-write-subs", "--no-write-auto-subs"]);
            if (options.Mode == OnlineDownloadMode.AudioOnly)
                arguments.AddRange(["--extract-audio", "--audio-format", options.AudioFormat.ToLowerInvariant()]);
            if (options.DownloadThumbnail) arguments.Add("--write-thumbnail");
            else arguments.Add("--no-write-thumbnail");
            if (options.EmbedMetadata && ffmpeg is not null) arguments.Add("--embed-metadata");
            arguments.AddRange(["--newline", "--progress", "--progress-template",
                "download:BELSAREL_PROGRESS|%(progress.downloaded_bytes)s|%(progress.total_bytes)s|" +
                "%(progress.total_bytes_estimate)s|%(progress.fragment_index)s|%(progress.fragment_count)s|" +
                "%(progress.status)s", "--print", "after_move:BELSAREL_OUTPUT|%(filepath)j",
                "--output", Path.Combine(temporary, "media.%(ext)s"), "--", address]);
            ProcessResult result;
            try { result = await run(new(executable, arguments, TimeSpan.FromHours(24), temporary, 65536, Parse),
                token).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (UserOperationException) { throw; }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                throw new UserOperationException("Az online média letöltése nem sikerült. Nem készült publikált kimenet.");
            }
            token.ThrowIfCancellationRequested();
            if (result.ExitCode != 0)
                throw new UserOperationException("Az online média letöltése nem sikerült. Ellenőrizd a címet, a formátumot és a hozzáférést.");
            Report(95);
            var produced = ResolveProducedFile(temporary, producedPath);
            var producedLength = new FileInfo(produced).Length;
            // A zero-length result counts as a failed download.
            if (producedLength <= 0 || producedLength > MaximumDownloadBytes)
                throw new UserOperationException("A letöltött média mérete érvénytelen vagy meghaladja a 20 GiB korlátot.");
            var extension = Path.GetExtension(produced);
            if (!SafeExtension(extension))
                throw new UserOperationException("A letöltött média kiterjesztése nem biztonságos.");
            var destination = Path.Combine(folder, name + extension.ToLowerInvariant());
            if (File.Exists(destination) || Directory.Exists(destination))
                throw new UserOperationException("A kimeneti fájl már létezik. Válassz másik nevet.");
            string? thumbnailDestination = null;
            var thumbnail = options.DownloadThumbnail
                ? Directory.EnumerateFiles(temporary).FirstOrDefault(file => imageExtensions.Contains(Path.GetExtension(file)))
                : null;
            if (thumbnail is not null)
            {
                var thumbnailTarget = Path.Combine(folder, name + "_thumbnail" +
                                                           Path.GetExtension(thumbnail).ToLowerInvariant());
                if (File.Exists(thumbnailTarget) || Directory.Exists(thumbnailTarget))
                    throw new UserOperationException("A bélyegkép kimeneti fájlja már létezik.");
                File.Move(thumbnail, thumbnailTarget, false);
                thumbnailDestination = thumbnailTarget;
            }
            // Cancellation is checked one last time before publishing. The thumbnail was already
            // moved, so any failure here removes it rather than leaving it without its media.
            // File.Move without overwrite also throws if the destination appeared after the
            // existence check.
            try { token.ThrowIfCancellationRequested(); File.Move(produced, destination, false); }
            catch
            {
                if (thumbnailDestination is not null && File.Exists(thumbnailDestination))
                    File.Delete(thumbnailDestination);
                throw;
            }
            progress?.Report(100);
            return destination;
        }
        finally { try { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    public static string ValidateUrl(string? url)
    {
        // Leading or trailing whitespace, control characters, non-HTTP schemes, empty hosts and
        // embedded credentials are all refused. The normalized AbsoluteUri is returned.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 4096 || url != url.Trim() ||
            url.Any(char.IsControl) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") || uri.Host.Length == 0 || uri.UserInfo.Length != 0)
            throw new UserOperationException("Teljes HTTP- vagy HTTPS-cím szükséges, bejelentkezési adatok nélkül.");
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Restricts the download to one item, ignores user config, plugins and cookies, and skips
    /// live, upcoming and DRM media. The size cap matches MaximumDownloadBytes.
    /// </summary>
    private List<string> BaseArguments() => new()
    { "--ignore-config", "--no-plugin-dirs", "--no-remote-components", "--no-update", "--no-cache-dir", "--no-cookies", "--no-cookies-from-browser",
      "--no-playlist", "--playlist-end", "1", "--no-wait-for-video", "--no-mark-watched",
      "--no-colors", "--socket-timeout", "20", "--retries", "3", "--fragment-retries", "3",
      "--extractor-retries", "2", "--max-filesize", MaximumDownloadBytes.ToString(CultureInfo.InvariantCulture),
      "--match-filters", "!is_live & !is_upcoming & !has_drm" };

    private string RequireYtDlp() => ytDlp ??
        throw new UserOperationException("A yt-dlp nem található. Add meg a BELSAREL_YTDLP_PATH változóval, telepítsd WinGettel, vagy helyezd az alkalmazás tools mappájába.");

    private static string? NormalizeExplicit(string? path, string parameter)
    {
        if (path is null) return null;
        // An explicit engine path must be fully qualified. Null defers to the locator.
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("Abszolút motorelérési út szükséges.", parameter);
        return Path.GetFullPath(path);
    }

    private static string ValidateOutputFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
            throw new UserOperationException("Létező helyi kimeneti mappa szükséges.");
        var full = Path.GetFullPath(folder);
        // Paths starting with \\ (UNC and device paths) are rejected. Skipping the first two
        // characters allows the drive colon in "C:", while any later colon is refused.
        if (!Directory.Exists(full) || full.StartsWith(@"\\", StringComparison.Ordinal) || full.AsSpan(2).Contains(':'))
            throw new UserOperationException("Létező helyi kimeneti mappa szükséges.");
        // Walks from the folder up to the root and rejects a reparse point anywhere in the chain,
        // not just on the final folder.
        for (var current = full; current is not null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new UserOperationException("Hivatkozott mappa helyett közvetlen helyi kimeneti mappát válassz.");
        return full;
    }

    private static OnlineMediaFormat? SelectFormat(OnlineMediaInfo info, string? id)
    {
        if (id is null) return null;
        if (!SafeFormatId(id)) throw new UserOperationException("Érvénytelen formátumazonosító.");
        return info.Formats.SingleOrDefault(format => format.FormatId == id) ??
               throw new UserOperationException("A választott formátum már nem érhető el.");
    }

    /// <summary>
    /// A video-only format in VideoAndAudio mode gets "+bestaudio" merged in, falling back to the
    /// format alone. Without FFmpeg, the default prefers a single format that carries both codecs.
    /// </summary>
    private string CreateFormatSelector(OnlineMediaFormat? selected, OnlineDownloadOptions options) => options.Mode switch
    {
        OnlineDownloadMode.VideoOnly => selected is not null && !selected.HasVideo
            ? throw new UserOperationException("A választott formátum nem tartalmaz videót.")
            : selected is not null && selected.HasAudio
                ? throw new UserOperationException("A csak videó módhoz hang nélküli videóformátumot válassz.")
                : selected?.FormatId ?? "bestvideo",
        OnlineDownloadMode.AudioOnly => selected is not null && !selected.HasAudio
            ? throw new UserOperationException("A választott formátum nem tartalmaz hangot.")
            : selected?.FormatId ?? "bestaudio/best",
        OnlineDownloadMode.VideoAndAudio =>
        selected is not null && !selected.HasVideo ? throw new UserOperationException("A választott formátum nem tartalmaz videót.") :
        selected is not null && selected.HasVideo && !selected.HasAudio && ffmpeg is null ?
            throw new UserOperationException("A külön videó- és hangsáv egyesítéséhez FFmpeg szükséges.") :
        selected is not null && selected.HasVideo && !selected.HasAudio
            ? selected.FormatId + "+bestaudio/" + selected.FormatId
            : selected is not null ? selected.FormatId
            : ffmpeg is not null ? "bestvideo+bestaudio/best" : "best[vcodec!=none][acodec!=none]/best",
        _ => throw new UserOperationException("Ismeretlen letöltési mód.")
    };

    private static string ResolveProducedFile(string temporary, string? reported)
    {
        if (!string.IsNullOrWhiteSpace(reported))
        {
            var full = Path.GetFullPath(reported);
            var relative = Path.GetRelativePath(temporary, full);
            // A rooted relative path means another drive or root, and ".." or a "../" prefix means
            // outside the staging folder. Such reported paths, missing files and images are
            // ignored in favour of the scan.
            if (!Path.IsPathRooted(relative) && relative != ".." &&
                !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                File.Exists(full) && !imageExtensions.Contains(Path.GetExtension(full)))
                return full;
        }
        var files = Directory.EnumerateFiles(temporary).Where(file =>
            !imageExtensions.Contains(Path.GetExtension(file)) &&
            !file.EndsWith(".part", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Exactly one non-image, non-.part file must remain. Zero or several candidates are
        // refused rather than guessed.
        if (files.Length != 1)
            throw new UserOperationException("A yt-dlp kimeneti fájlja nem azonosítható biztonságosan.");
        return files[0];
    }

    private static string SafeOutputName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var result = new string(title.Select(character => invalid.Contains(character) || char.IsControl(character)
            ? '_' : character).ToArray()).Trim().TrimEnd('.');
        // Titles are cut to 100 characters. If the output name policy returns null or rejects the
        // result, the name falls back to "online-media".
        if (result.Length > 100) result = result[..100].TrimEnd(' ', '.');
        try { return OutputNamePolicy.Validate(result) ?? "online-media"; }
        catch (UserOperationException) { return "online-media"; }
    }

    private static string? Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static bool True(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static string? Bounded(string? value, int maximum) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Length <= maximum ? value : value[..maximum];

    /// <summary>
    /// Values outside (0, maximum], non-finite values and non-number JSON all become null.
    /// </summary>
    private static double? PositiveNumber(JsonElement item, string name, double maximum) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetDouble(out var number) && double.IsFinite(number) && number > 0 && number <= maximum ? number : null;
    private static int? PositiveInteger(JsonElement item, string name, int maximum) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number is > 0 && number <= maximum ? number : null;
    private static long? PositiveInteger64(JsonElement item, string name, long maximum) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number is > 0 && number <= maximum ? number : null;
    /// <summary>
    /// Negative values and non-numeric text become null.
    /// </summary>
    private static long? Number(string value) => long.TryParse(value, NumberStyles.Integer,
        CultureInfo.InvariantCulture, out var number) && number >= 0 ? number : null;
    private static bool SafeFormatId(string? value) => value is { Length: > 0 and <= 128 } &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    private static bool SafeMediaExtension(string? value) => value is { Length: > 0 and <= 10 } && value.All(char.IsAsciiLetterOrDigit);
    /// <summary>
    /// Requires a dot followed by 1 to 10 ASCII letters or digits, e.g. ".mp4".
    /// </summary>
    private static bool SafeExtension(string? value) => value is { Length: > 1 and <= 11 } &&
        value[0] == '.' && value[1..].All(char.IsAsciiLetterOrDigit);
    private static string? SafeWebUrl(string? value) => value is not null && Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme is "http" or "https" && uri.UserInfo.Length == 0 ? uri.AbsoluteUri : null;
}
