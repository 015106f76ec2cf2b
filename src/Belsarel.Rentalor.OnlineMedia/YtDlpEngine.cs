/*
 * Wraps an external command-line media downloader. URLs are validated and normalized, the
 * downloader and the optional Deno runtime are checked through VerifiedOnlineRuntime, and every
 * run goes through an injectable process runner. Inspection runs the tool in metadata-only mode
 * and turns its JSON into an OnlineMediaInfo of filtered direct-HTTP formats. Downloading reuses a
 * supplied inspection or makes a new one, picks a format from the caller's options, downloads it
 * into a fresh hidden directory beside the output, and then moves the file into place. Each run
 * starts from one shared restrictive argument list, and the 1 GiB ceiling is checked at several
 * stages.
 */
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;
using System.Text.Json;

namespace Belsarel.Rentalor.OnlineMedia;

public sealed class YtDlpEngine
{
    public const string Version = "2026.08.19";
    public const string ExecutableSha256 = "66674953FE251B89F4D08C5F0E35E0728679BD67AB3D7D05C0562AF101DD3E7A";
    /// <summary>
    /// 2^30 bytes. Passed to the tool as --max-filesize, used in ParseMetadata to drop formats that
    /// report a larger filesize, checked against progress reports, and checked again on the
    /// finished file.
    /// </summary>
    public const long MaximumFileBytes = 1_073_741_824;
    public const string DenoSha256 = "2FF9493DFA356BE2975F477025EA770088E9E9CB2C83D983236D13561B96B7A6";
    private readonly string executable;
    private readonly string? deno;
    /// <summary>
    /// Runs one process request. The first constructor binds it to ProcessRunner.RunAsync; the
    /// second lets callers substitute their own runner.
    /// </summary>
    private readonly Func<ProcessRequest, CancellationToken, Task<ProcessResult>> run;
    public YtDlpEngine(string executablePath, string? denoPath = null) : this(executablePath, new ProcessRunner().RunAsync, denoPath) { }
    public YtDlpEngine(string executablePath, Func<ProcessRequest, CancellationToken, Task<ProcessResult>> runner, string? denoPath = null)
    {
        // A relative executable path is resolved against the current directory, while a relative
        // Deno path is rejected below rather than resolved.
        executable = Path.GetFullPath(executablePath);
        run = runner;
        if (denoPath is not null && !Path.IsPathFullyQualified(denoPath)) throw new ArgumentException("A Deno abszolút elérési útja szükséges.", nameof(denoPath));
        deno = denoPath is null ? null : Path.GetFullPath(denoPath);
    }
    /// <summary>
    /// Rejects empty input, more than 4096 characters, any control character, surrounding
    /// whitespace, non-absolute or non-HTTP(S) URIs, embedded user info, an empty host and any
    /// fragment.
    /// </summary>
    public static string ValidateUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Length > 4096 || url.Any(char.IsControl) || url != url.Trim() ||
            !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length != 0 || uri.Host.Length == 0 || uri.Fragment.Length != 0)
            throw new UserOperationException("Teljes HTTP- vagy HTTPS-cím szükséges, bejelentkezési adatok nélkül.");
        // Treats as a playlist any path containing "playlist" in any case, or any query parameter
        // whose unescaped name is "list". For example, "?v=a&%6Cist=b" splits into "v=a" and
        // "%6Cist=b", the second name unescapes to "list", and the URL is rejected.
        if (uri.AbsolutePath.Contains("playlist", StringComparison.OrdinalIgnoreCase) ||
            uri.Query.TrimStart('?').Split('&').Any(item => Uri.UnescapeDataString(item.Split('=')[0]).Equals("list", StringComparison.OrdinalIgnoreCase)))
            throw new UserOperationException("Lejátszási listák nem támogatottak. Egyetlen média címét add meg.");
        // The normalized absolute form is what callers pass to the tool, always after "--" so it
        // cannot be read as an option.
        return uri.AbsoluteUri;
    }
    /// <summary>
    /// Callers hold the returned runtime in a using block, so it stays open for the whole
    /// inspection or download.
    /// </summary>
    private Task<VerifiedOnlineRuntime> VerifyAsync(CancellationToken token) =>
        VerifiedOnlineRuntime.OpenAsync(executable, deno, token);
    private List<string> BaseArguments()
    {
        // Ignores user configuration, plugins, cookies, caches and updates. Fetches only the first
        // playlist item, uses a 10-second socket timeout with single retries, and filters out
        // live, upcoming and DRM media.
        List<string> result =
        [
            "--ignore-config", "--no-plugin-dirs", "--no-js-runtimes", "--no-remote-components", "--no-update", "--no-cache-dir", "--no-cookies",
            "--no-cookies-from-browser", "--no-playlist", "--playlist-end", "1", "--no-wait-for-video", "--no-mark-watched", "--no-colors",
            "--socket-timeout", "10", "--retries", "1", "--fragment-retries", "1", "--extractor-retries", "1", "--max-filesize",
            MaximumFileBytes.ToString(System.Globalization.CultureInfo.InvariantCulture), "--match-filters", "!is_live & !is_upcoming & !has_drm",
            "--no-check-formats"
        ];
        // Appended after --no-js-runtimes, naming only Deno at its absolute path.
        if (deno is not null) result.AddRange(["--js-runtimes", "deno:" + deno]);
        return result;
    }
    /// <summary>
    /// Without Deno the request runs unchanged. With Deno, each run gets its own GUID-named
    /// temporary DENO_DIR, which the finally block removes even on failure or cancellation. Cleanup
    /// is restricted to the temp path and the "Belsarel-deno-" prefix.
    /// </summary>
    private async Task<ProcessResult> RunIsolatedAsync(ProcessRequest request, CancellationToken token)
    {
        if (deno is null) return await run(request, token).ConfigureAwait(false);
        string directory = Path.Combine(Path.GetTempPath(), "Belsarel-deno-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // Case-insensitive, so an inherited "deno_dir" and the DENO_DIR set below share one
            // key. Every other inherited DENO_ variable stays mapped to null.
            Dictionary<string, string?> environment = new(StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
                if (entry.Key is string name && name.StartsWith("DENO_", StringComparison.OrdinalIgnoreCase)) environment[name] = null;
            environment["DENO_DIR"] = directory;
            environment["DENO_NO_UPDATE_CHECK"] = "1";
            return await run(request with { EnvironmentOverrides = environment }, token).ConfigureAwait(false);
        }
        finally { await TemporaryDirectoryCleanup.TryDeleteAsync(directory, Path.GetTempPath(), "Belsarel-deno-").ConfigureAwait(false); }
    }
    public async Task<OnlineMediaInfo> InspectAsync(string url, CancellationToken token = default)
    {
        // Validation happens before the runtime is verified, so a bad URL fails without touching
        // the executable.
        url = ValidateUrl(url);
        using VerifiedOnlineRuntime runtime = await VerifyAsync(token).ConfigureAwait(false);
        return await InspectVerifiedAsync(url, runtime, token).ConfigureAwait(false);
    }
    private async Task<OnlineMediaInfo> InspectVerifiedAsync(string url, VerifiedOnlineRuntime runtime, CancellationToken token)
    {
        // The same check runs when DownloadCoreAsync passes in its own runtime, tying that runtime
        // to this engine's paths.
        runtime.EnsurePaths(executable, deno);
        List<string> arguments = BaseArguments();
        arguments.AddRange(["--skip-download", "--dump-single-json", "--", url]);
        // Uses a 45-second timeout, the executable's folder as the working directory, and a 4 MiB
        // output cap, the same limit ParseMetadata enforces.
        ProcessRequest request = new(executable, arguments, TimeSpan.FromSeconds(45), Path.GetDirectoryName(executable), StandardOutputLimitBytes: 4_194_304);
        ProcessResult result = await RunIsolatedAsync(request, token).ConfigureAwait(false);
        // Retries once after 750 ms, and only when stderr matches a transient pattern. The retry's
        // result replaces the first one, so a second failure goes to DownloadError.
        if (result.ExitCode != 0 && IsTransient(result.StandardError)) { await Task.Delay(750, token).ConfigureAwait(false); result = await RunIsolatedAsync(request, token).ConfigureAwait(false); }
        if (result.ExitCode != 0) throw DownloadError(result.StandardError, inspecting: true);
        // When the full JSON exceeds the cap, the tool is rerun printing only the listed fields as
        // JSON. It reuses the same request, so the timeout and cap still apply, but this rerun
        // gets no transient retry.
        if (result.StandardOutputTruncated)
        {
            List<string> fallback = BaseArguments();
            fallback.AddRange(["--skip-download", "--print", "%(.{title,duration,formats,is_live,is_upcoming,has_drm,live_status,_type,entries})j", "--", url]);
            result = await RunIsolatedAsync(request with { Arguments = fallback }, token).ConfigureAwait(false);
            if (result.ExitCode != 0) throw DownloadError(result.StandardError, inspecting: true);
            if (result.StandardOutputTruncated) throw new UserOperationException("Ehhez a videóhoz túl sok adat érkezett. Próbálj másik videót.");
        }
        // Parsing runs on the thread pool. The token only prevents it from starting; a parse
        // already under way is not cancelled.
        return await Task.Run(() => ParseMetadata(result.StandardOutput), token).ConfigureAwait(false);
    }
    /// <summary>
    /// A case-insensitive substring match, shared with DownloadError's network branch.
    /// </summary>
    private static bool IsTransient(string error) =>
        new[] { "HTTP Error 500", "HTTP Error 502", "HTTP Error 503", "HTTP Error 504", "timed out", "connection reset", "temporarily unavailable" }
            .Any(message => error.Contains(message, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The first matching branch wins, so order matters. Stderr containing both "HTTP Error 403"
    /// and "Private video" yields the access message, because that check comes before the 403
    /// check. Only the final fallback depends on inspecting.
    /// </summary>
    private static UserOperationException DownloadError(string error, bool inspecting)
    {
        bool Has(params string[] values) => values.Any(value => error.Contains(value, StringComparison.OrdinalIgnoreCase));
        return new UserOperationException(
            Has("private video", "members-only", "sign in to confirm your age", "age-restricted", "login required") ?
                "Ez a videó bejelentkezéshez vagy külön hozzáféréshez kötött. Válassz nyilvánosan elérhető videót." :
            Has("not a bot", "HTTP Error 429", "too many requests") ?
                "A YouTube most korlátozza a letöltést erről a kapcsolatról. Várj néhány percet, majd próbáld újra." :
            Has("video unavailable", "video is unavailable", "removed", "not available in your country", "copyright") ?
                "Ez a videó jelenleg nem érhető el. Ellenőrizd, hogy megnyitható-e a böngészőben." :
            Has("HTTP Error 403", "forbidden") ?
                "A webhely elutasította a letöltést. Kérd le újra a videó adatait, majd próbáld újra." :
            Has("requested format is not available") ?
                "A választott minőség már nem elérhető. Kérd le újra a videó adatait, és válassz másik minőséget." :
            IsTransient(error) || Has("unable to download", "name resolution", "getaddrinfo", "network is unreachable") ?
                "A kapcsolat megszakadt vagy a webhely nem válaszol. Ellenőrizd az internetkapcsolatot, majd próbáld újra." :
            inspecting ? "A videó adatai most nem kérhetők le. Ellenőrizd a hivatkozást, majd próbáld újra." :
            "A videó letöltése nem sikerült. Az eredmény nem került mentésre; próbáld újra.");
    }
    /// <summary>
    /// Rejects input over 4,194,304 characters and nesting deeper than 32. A root with any
    /// "entries" property, even null, is refused along with playlist, live, upcoming and DRM
    /// markers.
    /// </summary>
    public static OnlineMediaInfo ParseMetadata(string json)
    {
        if (json.Length > 4_194_304) throw new UserOperationException("Túl nagy médiajelentés.");
        using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
        JsonElement root = document.RootElement;
        bool True(string name) => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
        if (root.TryGetProperty("entries", out _) || GetString(root, "_type") is "playlist" or "multi_video" ||
            True("is_live") || True("is_upcoming") || True("has_drm") || GetString(root, "live_status") is "is_live" or "is_upcoming" or "post_live")
            throw new UserOperationException("Élő, DRM-védett média és lejátszási lista nem támogatott.");
        string sourceTitle = GetString(root, "title") ?? "Online média";
        // A missing or non-string title becomes the default label; a longer one is cut to its
        // first 1024 characters.
        string title = sourceTitle.Length > 1024 ? sourceTitle[..1024] : sourceTitle;
        // Duration is kept only when it is a finite, non-negative number; otherwise it is null.
        double? duration = root.TryGetProperty("duration", out JsonElement durationValue) &&
            durationValue.ValueKind == JsonValueKind.Number && durationValue.TryGetDouble(out double value) && double.IsFinite(value) && value >= 0 ? value : null;
        List<OnlineFormat> formats = [];
        // Without a "formats" array, the root object itself is treated as the single format.
        JsonElement[] rawFormats = root.TryGetProperty("formats", out JsonElement formatsValue) && formatsValue.ValueKind == JsonValueKind.Array
            ? [.. formatsValue.EnumerateArray()] : [root];
        // More than 512 entries rejects the whole report rather than truncating it.
        if (rawFormats.Length > 512) throw new UserOperationException("Túl sok médiaformátum.");
        foreach (JsonElement item in rawFormats)
        {
            // Returns null for anything that is not a finite number above zero and at or below the
            // maximum, so zero counts as absent.
            double? Number(string name, double maximum) =>
                item.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.Number &&
                element.TryGetDouble(out double value) && double.IsFinite(value) && value > 0 && value <= maximum ? value : null;
            // A missing or non-string format_id, such as a number, becomes "0".
            string id = GetString(item, "format_id") ?? "0";
            string extension = GetString(item, "ext") ?? "";
            // Formats whose protocol is missing or anything other than exactly "http" or "https"
            // are skipped.
            if (GetString(item, "protocol") is not ("http" or "https")) continue;
            // The ID must be 1 to 64 characters of ASCII letters, digits, '-', '.' or '_', because
            // it is later passed verbatim as the --format value.
            if (id.Length is < 1 or > 64 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_')) continue;
            if (extension is not ("mp4" or "m4a" or "webm" or "opus" or "mp3" or "wav" or "ogg" or "flac")) continue;
            if (item.TryGetProperty("has_drm", out JsonElement drm) && drm.ValueKind == JsonValueKind.True) continue;
            // A format counts as audio-only when vcodec is "none" or the extension is an audio
            // container. A webm entry with vcodec "none" qualifies, for example.
            bool audioOnly = GetString(item, "vcodec") is "none" || extension is "m4a" or "mp3" or "wav" or "ogg" or "opus" or "flac";
            string? audio = GetString(item, "acodec"), video = GetString(item, "vcodec");
            // Example: vcodec "avc1" with acodec "none" gives videoOnly true and hasAudio false.
            // If acodec is missing, hasAudio is null (unknown) rather than false.
            if (audio is "none" && video is "none") continue; bool videoOnly = !audioOnly && audio is "none" && video is not (null or "none"); bool? hasAudio = audioOnly || audio is not (null or "none") ? true : audio is "none" ? false : null;
            // Audio-only formats never get an fps. Bitrate prefers abr for audio and tbr for
            // video, then falls back to tbr.
            double? fps = audioOnly ? null : Number("fps", 1000); double? bitrate = Number(audioOnly ? "abr" : "tbr", 10_000_000) ?? Number("tbr", 10_000_000);
            int? height = item.TryGetProperty("height", out JsonElement heightValue) && heightValue.ValueKind == JsonValueKind.Number && heightValue.TryGetInt32(out int heightInt) && heightInt > 0 && heightInt <= 16384 ? heightInt : null;
            // A missing or non-positive filesize stays null, and a null size compares false with
            // the cap below, so formats of unknown size are kept.
            long? bytes = item.TryGetProperty("filesize", out JsonElement sizeValue) && sizeValue.ValueKind == JsonValueKind.Number && sizeValue.TryGetInt64(out long size) && size > 0 ? size : null;
            if (bytes > MaximumFileBytes) continue; formats.Add(new(id, extension, height, audioOnly, bytes, videoOnly, fps, bitrate, hasAudio, video, audio));
        }
        // Raised when every entry was filtered out, even if the report listed many.
        if (formats.Count == 0) throw new UserOperationException("Ehhez a videóhoz most nincs letölthető változat. Próbálj másik videót.");
        return new OnlineMediaInfo(title, duration, formats);
    }
    /// <summary>
    /// Always inspects anew. DownloadInspectedAsync instead reuses caller-supplied metadata and
    /// skips the second metadata run.
    /// </summary>
    public async Task<OnlineDownloadResult> DownloadAsync(string url, string outputPath, OnlineDownloadOptions options, IProgress<double>? progress = null, CancellationToken token = default)
        => await DownloadCoreAsync(url, outputPath, options, null, progress, token).ConfigureAwait(false);
    internal async Task<OnlineDownloadResult> DownloadInspectedAsync(string url, string outputPath, OnlineDownloadOptions options, OnlineMediaInfo information, IProgress<double>? progress, CancellationToken token)
        => await DownloadCoreAsync(url, outputPath, options, information, progress, token).ConfigureAwait(false);
    private async Task<OnlineDownloadResult> DownloadCoreAsync(string url, string outputPath, OnlineDownloadOptions options, OnlineMediaInfo? information, IProgress<double>? progress, CancellationToken token)
    {
        url = ValidateUrl(url);
        token.ThrowIfCancellationRequested();
        // The output must be fully qualified and must not already exist as a file or directory.
        if (!Path.IsPathFullyQualified(outputPath) || File.Exists(outputPath) || Directory.Exists(outputPath)) throw new UserOperationException("Új, teljes elérési út szükséges a kimenethez.");
        if (options.MaximumHeight is < 1 or > 16384) throw new UserOperationException("Érvénytelen maximális videómagasság.");
        // Zero or one of the three modes may be set; two or more are refused.
        if ((options.AudioOnly ? 1 : 0) + (options.VideoOnly ? 1 : 0) + (options.RequireVideoAndAudio ? 1 : 0) > 1) throw new UserOperationException("Egyetlen médiatípust válassz.");
        using VerifiedOnlineRuntime runtime = await VerifyAsync(token).ConfigureAwait(false);
        OnlineMediaInfo info = information ?? await InspectVerifiedAsync(url, runtime, token).ConfigureAwait(false);
        // LastOrDefault takes the last surviving format in report order. With no FormatId, a
        // MaximumHeight of 720 and heights 360, 720 and 1080 in that order, 1080 is filtered out
        // and 720 is chosen. Formats with no height always pass the height filter.
        OnlineFormat chosen = info.Formats.Where(f => options.FormatId is null || f.Id == options.FormatId)
            .Where(f => !options.AudioOnly || f.AudioOnly).Where(f => !options.VideoOnly || f.VideoOnly)
            .Where(f => !options.RequireVideoAndAudio || (!f.AudioOnly && f.HasAudio == true)).Where(f => f.Height is null || f.Height <= options.MaximumHeight).LastOrDefault()
            ?? throw new UserOperationException("A választott formátum nem érhető el.");
        // The comparison ignores case, so ".MP4" matches the extension "mp4".
        if (!Path.GetExtension(outputPath).Equals("." + chosen.Extension, StringComparison.OrdinalIgnoreCase)) throw new UserOperationException("A kimeneti kiterjesztésnek egyeznie kell a kiválasztott formátummal.");
        string parent = Path.GetDirectoryName(outputPath)!; if (!Directory.Exists(parent)) throw new UserOperationException("A kimeneti mappa nem létezik.");
        // Created in the output's own folder so that the final File.Move is a rename within one
        // directory tree. The ".online-" prefix is the one cleanup checks.
        string temporary = Path.Combine(parent, ".online-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temporary);
        try
        {
            string target = Path.Combine(temporary, "media." + chosen.Extension);
            List<string> arguments = BaseArguments();
            // Uses the tool's native downloader with no part files, side files or fixups. The
            // progress template prints the downloaded byte count, one number per line, for the
            // callback below.
            arguments.AddRange(["--format", chosen.Id, "--downloader", "native", "--no-overwrites", "--no-part", "--no-mtime", "--no-write-info-json", "--no-write-thumbnail", "--no-write-subs", "--no-write-auto-subs", "--fixup", "never", "--newline", "--progress", "--progress-template", "download:%(progress.downloaded_bytes)s", "--output", target, "--", url]);
            // Allows 20 minutes, runs inside the temporary directory, caps captured output at 4096
            // bytes, and passes each output line to the callback.
            ProcessResult result = await RunIsolatedAsync(new ProcessRequest(executable, arguments, TimeSpan.FromMinutes(20), temporary, 4096, line =>
            {
                // Lines that do not parse as a whole number are ignored.
                if (!long.TryParse(line, out long reported)) return;
                if (reported > MaximumFileBytes) throw new UserOperationException("A letöltés meghaladja az 1 GiB korlátot.");
                // Progress is reported only when the format's size is known, and stays capped at
                // 99 until the move. For example, 300 of 400 MB reports 75.
                if (chosen.FileSizeBytes is > 0) progress?.Report(Math.Min(99, reported * 100.0 / chosen.FileSizeBytes.Value));
            }), token).ConfigureAwait(false);
            // Checked after the run, so a cancelled run is never treated as a finished download.
            token.ThrowIfCancellationRequested();
            // A non-zero exit and a missing target file both map to the download variant of
            // DownloadError.
            if (result.ExitCode != 0 || !File.Exists(target)) throw DownloadError(result.StandardError, inspecting: false);
            long size = new FileInfo(target).Length;
            if (size <= 0 || size > MaximumFileBytes) throw new UserOperationException("A letöltött fájl mérete érvénytelen (legfeljebb 1 GiB).");
            // With overwrite false, a file that appeared at outputPath since the earlier check
            // makes the move throw instead of being replaced. The 100 is reported only after the
            // move succeeds.
            File.Move(target, outputPath, overwrite: false); progress?.Report(100);
            return new OnlineDownloadResult(outputPath, size, chosen);
        }
        finally { await TemporaryDirectoryCleanup.TryDeleteAsync(temporary, parent, ".online-").ConfigureAwait(false); }
    }
    /// <summary>
    /// Returns null when the property is missing or not a JSON string, so numbers and booleans
    /// never come back as text.
    /// </summary>
    internal static string? GetString(JsonElement item, string name) => item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
