/*
 * OpenAsync resolves both paths to full form and keeps a read stream on each until Dispose, and
 * EnsurePaths checks a later caller's paths against the stored full paths. If the Deno file cannot
 * be opened, the program stream already opened is closed before the error propagates, so a failed
 * open holds nothing.
 */
namespace Belsarel.Rentalor.Core.Engines;

/// <summary>
/// Holds the yt-dlp program and the optional Deno runtime open with read-only sharing for one run, so neither file can be
/// replaced or changed while the downloader uses it. <see cref="EnsurePaths"/> checks that a later call names the same files.
/// </summary>
public sealed class VerifiedOnlineRuntime : IDisposable
{
    private readonly string executable;
    private readonly string? deno;
    private readonly FileStream executableLease;
    private readonly FileStream? denoLease;

    private VerifiedOnlineRuntime(string executable, string? deno, FileStream executableLease, FileStream? denoLease)
    {
        this.executable = executable;
        this.deno = deno;
        this.executableLease = executableLease;
        this.denoLease = denoLease;
    }

    /// <summary>
    /// Works synchronously and returns a completed task; cancellation is checked once, before any
    /// file is opened.
    /// </summary>
    public static Task<VerifiedOnlineRuntime> OpenAsync(string executable, string? deno, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string program = Path.GetFullPath(executable);
        string? runtime = deno is null ? null : Path.GetFullPath(deno);
        FileStream programLease = Hold(program, "A yt-dlp nem található vagy nem nyitható meg: ");
        try
        {
            FileStream? runtimeLease = runtime is null ? null : Hold(runtime, "A Deno futtatókörnyezet nem található vagy nem nyitható meg: ");
            return Task.FromResult(new VerifiedOnlineRuntime(program, runtime, programLease, runtimeLease));
        }
        catch
        {
            programLease.Dispose();
            throw;
        }
    }

    public void EnsurePaths(string executable, string? deno)
    {
        // The comparison is ordinal on full paths, so letter case matters, and passing a Deno path
        // where none is held, or the reverse, throws.
        if (!string.Equals(Path.GetFullPath(executable), this.executable, StringComparison.Ordinal) ||
            !string.Equals(deno is null ? null : Path.GetFullPath(deno), this.deno, StringComparison.Ordinal))
            throw new InvalidOperationException("Az ellenőrzött letöltőkörnyezet más programfájlokhoz tartozik.");
    }

    public void Dispose()
    {
        executableLease.Dispose();
        denoLease?.Dispose();
    }

    private static FileStream Hold(string path, string message)
    {
        // A failure to open or access the file becomes a user message ending in the full path.
        try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new UserOperationException(message + path);
        }
    }
}
