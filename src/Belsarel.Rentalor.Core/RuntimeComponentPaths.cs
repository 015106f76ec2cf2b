namespace Belsarel.Rentalor.Core;

/// <summary>
/// Where the engines are: an environment variable naming the program (BELSAREL_FFMPEG_PATH, BELSAREL_7ZIP_PATH,
/// BELSAREL_YTDLP_PATH, BELSAREL_DENO_PATH, BELSAREL_LIBREOFFICE_PATH), else the bundled tools folder.
/// </summary>
public sealed class RuntimeComponentPaths
{
    public static RuntimeComponentPaths Current { get; } = new();
    public string FfmpegDirectory => Path.GetDirectoryName(Resolve("BELSAREL_FFMPEG_PATH", "ffmpeg", "bin", "ffmpeg.exe"))!;
    public string SevenZipExecutablePath => Resolve("BELSAREL_7ZIP_PATH", "7-zip", "7z.exe");
    public string YtDlpExecutablePath => Resolve("BELSAREL_YTDLP_PATH", "yt-dlp", "yt-dlp.exe");
    public string LibreOfficeExecutablePath => Resolve("BELSAREL_LIBREOFFICE_PATH", "libreoffice", "program", "soffice.com");
    // Deno is optional: without it yt-dlp runs without a JavaScript runtime.
    public string? DenoExecutablePath => Resolve("BELSAREL_DENO_PATH", "deno", "deno.exe") is var path && File.Exists(path) ? path : null;

    // A relative value in the variable is ignored, as OnlineEngineLocator does, so it never depends on the working directory.
    private static string Resolve(string variable, params string[] bundled)
        => Environment.GetEnvironmentVariable(variable) is { Length: > 0 } configured && Path.IsPathFullyQualified(configured)
            ? Path.GetFullPath(configured) : Path.Combine([AppContext.BaseDirectory, "tools", .. bundled]);
}
