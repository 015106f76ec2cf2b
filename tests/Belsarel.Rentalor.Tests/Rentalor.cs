/*
 * Starts the built program beside the test assembly with all three standard streams redirected,
 * and returns its exit code with everything it wrote to output and error. Engine path variables
 * are filled in only where the environment leaves them unset. Folder gives each caller a new,
 * uniquely named temporary directory.
 */
using System.Diagnostics;

namespace Belsarel.Rentalor.Tests;

/// <summary>Runs the built `rentalor` program, as a user would, and a scratch folder per test.</summary>
internal static class Rentalor
{
    // The stand-in links that .ci/links makes, used unless the environment names other engines.
    private static readonly Dictionary<string, string> Engines = new()
    {
        ["BELSAREL_FFMPEG_PATH"] = "/opt/rentalor-engines/ffmpeg/ffmpeg.exe",
        ["BELSAREL_7ZIP_PATH"] = "/opt/rentalor-engines/7zip/7z.exe",
        ["BELSAREL_YTDLP_PATH"] = "/opt/rentalor-engines/yt-dlp/yt-dlp.exe",
        ["BELSAREL_LIBREOFFICE_PATH"] = "/opt/rentalor-engines/libreoffice/program/soffice.com",
    };

    public static (int Code, string Output, string Error) Run(string? input, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "rentalor.exe" : "rentalor"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // Only unset variables get a default, so engine paths already in the environment take
        // precedence.
        foreach (var (name, value) in Engines) if (Environment.GetEnvironmentVariable(name) is null) info.Environment[name] = value;
        using var process = Process.Start(info)!;
        if (input is not null) process.StandardInput.Write(input);
        // Closing input, even when none was written, signals end of input so the program never
        // waits for more.
        process.StandardInput.Close();
        // Error is drained concurrently while output is read, so neither full pipe buffer can
        // stall the program.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    public static string Folder()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call yields a distinct
        // folder name.
        string path = Path.Combine(Path.GetTempPath(), "rentalor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
