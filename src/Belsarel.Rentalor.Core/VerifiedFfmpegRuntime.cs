using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Core;

/// <summary>
/// The FFmpeg engine folder for one run: checks that it holds ffmpeg.exe and ffprobe.exe and keeps both open with
/// read-only sharing until disposed, so neither program can be replaced or changed while the run uses it.
/// <see cref="EnsureDirectory"/> checks that a service works with this same folder; <see cref="H264Encoder"/> names
/// the H.264 encoder this ffmpeg build offers.
/// </summary>
public sealed class VerifiedFfmpegRuntime : IDisposable
{
    // Software encoders first; Media Foundation is the one every Windows build can use.
    private static readonly string[] h264Encoders = ["libx264", "h264_mf", "libopenh264"];
    private readonly string directory;
    private readonly string ffmpeg;
    private readonly FileStream ffmpegLease;
    private readonly FileStream probeLease;
    private readonly CancellationToken token;
    private string? h264Encoder;

    public VerifiedFfmpegRuntime(string directory, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory) || !Directory.Exists(directory))
            throw new UserOperationException("Az FFmpeg motor mappája nem található: " + directory);
        this.directory = Normalize(directory);
        this.token = token;
        ffmpeg = Path.Combine(this.directory, "ffmpeg.exe");
        ffmpegLease = Hold(ffmpeg);
        try { probeLease = Hold(Path.Combine(this.directory, "ffprobe.exe")); }
        catch
        {
            ffmpegLease.Dispose();
            throw;
        }
    }

    public string H264Encoder => h264Encoder ??= FindH264Encoder();

    public void EnsureDirectory(string directory)
    {
        if (!string.Equals(Normalize(directory), this.directory, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidOperationException("Az ellenőrzött FFmpeg környezet másik motormappához tartozik.");
    }

    public void Dispose()
    {
        ffmpegLease.Dispose();
        probeLease.Dispose();
    }

    private static string Normalize(string directory) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));

    private static FileStream Hold(string path)
    {
        try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new UserOperationException("Az FFmpeg motor nem található vagy nem nyitható meg: " + path);
        }
    }

    /// <summary>Asks the held ffmpeg for its encoder list and takes the first known H.264 encoder in it.</summary>
    private string FindH264Encoder()
    {
        ProcessResult result = new ProcessRunner().RunAsync(new ProcessRequest(ffmpeg, ["-hide_banner", "-encoders"],
            TimeSpan.FromSeconds(30), directory, 262_144), token).GetAwaiter().GetResult();
        // Each encoder line reads " V....D name  description"; the first column starts with V for video encoders.
        var available = result.ExitCode != 0 || result.StandardOutputTruncated ? [] : result.StandardOutput.Split('\n')
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(columns => columns.Length >= 2 && columns[0].Length == 6 && columns[0][0] == 'V')
            .Select(columns => columns[1]).ToHashSet(StringComparer.Ordinal);
        return h264Encoders.FirstOrDefault(available.Contains)
            ?? throw new UserOperationException("Az FFmpeg motor nem tartalmaz használható H.264-kódolót.");
    }
}
