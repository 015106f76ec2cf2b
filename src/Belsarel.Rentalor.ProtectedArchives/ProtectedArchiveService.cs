/*
 * Runs 7z and ZIP creation and extraction in a separate worker process. Each public method passes
 * an operation name to ExecuteAsync. ExecuteAsync validates the inputs and the output path, then
 * creates a per-call work directory next to the output. It starts the worker and sends a
 * length-prefixed request and the password over standard input, reading percent lines back from
 * standard output through Drain. When the exit code is zero, it moves the result out of the work
 * directory into the final output. The outer finally zeroes the encoded password and removes the
 * work directory whether the call succeeds or fails.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Belsarel.Rentalor.Core;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Belsarel.Rentalor.ProtectedArchives;

/// <summary>
/// The GUI-side broker. It validates UI intent and transfers the password through
/// a private anonymous pipe. No command-line or temporary password artifact exists.
/// </summary>
public sealed class ProtectedArchiveService
{
    /// <summary>
    /// Resolved once in the constructor, so later changes to the current directory do not change
    /// which executable is started.
    /// </summary>
    private readonly string worker;

    /// <summary>
    /// Never launched here; it only travels inside the request sent to the worker.
    /// </summary>
    private readonly string encoder;

    public ProtectedArchiveService(string workerExecutablePath, string encoderExecutablePath)
    {
        worker = Path.GetFullPath(workerExecutablePath);
        encoder = Path.GetFullPath(encoderExecutablePath);
    }

    /// <summary>Create a 7z archive from one or more local inputs.</summary>
    public Task CreateAsync(IReadOnlyList<string> sources, string outputArchive,
        ArchivePassword password, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => ExecuteAsync("create", sources, outputArchive, password, progress, cancellationToken);

    /// <summary>Extract a 7z archive into a new output directory.</summary>
    public Task ExtractAsync(string sourceArchive, string outputDirectory, ArchivePassword password,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => ExecuteAsync("extract", [sourceArchive], outputDirectory, password, progress, cancellationToken);

    /// <summary>Create a password-protected ZIP.</summary>
    public Task CreateZipAsync(IReadOnlyList<string> sources, string output,
        ArchivePassword password, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => ExecuteAsync("create_zip", sources, output, password, progress, cancellationToken);

    /// <summary>
    /// Extracts a password-protected ZIP; like ExtractAsync, it passes exactly one source.
    /// </summary>
    public Task ExtractZipAsync(string source, string output, ArchivePassword password,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
        => ExecuteAsync("extract_zip", [source], output, password, progress, cancellationToken);

    private async Task ExecuteAsync(string operation, IReadOnlyList<string> sources,
        string destination, ArchivePassword password, IProgress<double>? progress,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        // Under C# precedence the pattern binds first, then &&, then ||. So two sources passed to
        // "extract" fail, and 1001 sources fail for any operation.
        if (sources.Count is < 1 or > 1000 ||
            operation is "extract" or "extract_zip" && sources.Count != 1 ||
            !Path.IsPathFullyQualified(destination))
            throw new UserOperationException("1–1000 bemeneti fájl és teljes kimeneti elérési út szükséges.");

        string[] localSources = sources.Select(ProtectedArchiveWorker.LocalPath).ToArray();
        string output = ProtectedArchiveWorker.LocalPath(destination);
        // Existing output is refused outright rather than overwritten.
        if (File.Exists(output) || Directory.Exists(output))
            throw new UserOperationException("A kimeneti név már foglalt; meglévő fájlt vagy mappát nem írunk felül.");

        // A root output has no parent, so GetDirectoryName yields null and Directory.Exists
        // returns false, which rejects it here as well.
        if (!Directory.Exists(Path.GetDirectoryName(output)))
            throw new UserOperationException("A kimeneti mappának már léteznie kell.");

        ProtectedArchiveWorker.NoLinks(Path.GetDirectoryName(output)!);
        // Only ZIP operations hold a lease on the output's parent for the rest of the call; for 7z
        // the variable is null and using skips disposal.
        using var sourceLease = operation.EndsWith("_zip", StringComparison.Ordinal)
            ? new VerifiedSourceLease(Path.GetDirectoryName(output)!, true) : null;
        byte[] encodedPassword = password.Encode();
        // Limits apply to encoded bytes, not characters: 32–126 only, 12–99 bytes to create and
        // 1–99 to extract. An 11-byte password fails creation but passes extraction.
        if (operation.EndsWith("_zip", StringComparison.Ordinal) &&
            (encodedPassword.Length < (operation == "create_zip" ? 12 : 1) || encodedPassword.Length > 99 ||
             encodedPassword.Any(value => value is < 32 or > 126)))
        {
            CryptographicOperations.ZeroMemory(encodedPassword);
            throw new UserOperationException(operation == "create_zip"
                ? "A ZIP-jelszó 12–99 nyomtatható ASCII-karakter legyen (ékezet és emoji nélkül)."
                : "A ZIP-jelszó 1–99 nyomtatható ASCII-karakter legyen.");
        }

        string parent = Path.GetDirectoryName(output)!;
        // The work directory sits beside the output so the final Directory.Move, which cannot
        // cross volumes, stays on one volume; "N" gives 32 hex digits with no dashes.
        string work = Path.Combine(parent, ".rentalor-protected-" + Guid.NewGuid().ToString("N"));
        string result = Path.Combine(work, (operation == "create" ? "result.7z" :
            operation == "create_zip" ? "result.zip" : "result"));

        try
        {
            ProtectedArchiveWorker.CreatePrivateDirectory(work);

            var request = JsonSerializer.SerializeToUtf8Bytes(
                new WorkerRequest(operation, localSources, result, encoder));
            // The size cap is checked before any process is started.
            if (request.Length > ProtectedArchiveWorker.MaximumRequestBytes)
                throw new UserOperationException("A bemeneti fájlnevek összesen túl hosszúak.");

            var info = new ProcessStartInfo(worker)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The mode flag is the only argument; the request and password go over standard input.
            info.ArgumentList.Add("--protected-archive-worker");
            using var child = new Process { StartInfo = info };

            using var job = new ProtectedWorkerJob();
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            // The linked token fires on either caller cancellation or the 30-minute timeout.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);

            child.Start();
            try
            {
                job.Assign(child);

                // Both output streams are drained before stdin is written, so the child cannot
                // stall on a full output pipe while the parent is writing.
                Task stdout = Drain(child.StandardOutput, progress, linked.Token);
                Task stderr = Drain(child.StandardError, null, linked.Token);

                Stream pipe = child.StandardInput.BaseStream;
                // Framing is "GO\n", a 4-byte length in machine byte order, the JSON request,
                // another 4-byte length, then the password bytes. Closing stdin marks the end of
                // input.
                await pipe.WriteAsync("GO\n"u8.ToArray(), linked.Token);
                await pipe.WriteAsync(BitConverter.GetBytes(request.Length), linked.Token);
                await pipe.WriteAsync(request, linked.Token);
                await pipe.WriteAsync(BitConverter.GetBytes(encodedPassword.Length), linked.Token);
                await pipe.WriteAsync(encodedPassword, linked.Token);
                await pipe.FlushAsync(linked.Token);
                child.StandardInput.Close();
                CryptographicOperations.ZeroMemory(encodedPassword);

                await child.WaitForExitAsync(linked.Token);
                await Task.WhenAll(stdout, stderr);

                // Any non-zero exit maps to one generic message, without detail from stderr.
                if (child.ExitCode != 0)
                    throw new UserOperationException(
                        "Az archívum nem dolgozható fel. Ellenőrizd a jelszót, a fájl sértetlenségét és a méretkorlátokat.");

                // Progress 99 is reported only here, since Drain passes 0–98. Checking the caller
                // token on both sides lets a late cancel stop the call before output appears.
                token.ThrowIfCancellationRequested();
                progress?.Report(99);
                token.ThrowIfCancellationRequested();

                // Creation yields a single file and extraction a directory; neither move
                // overwrites.
                if (operation is "create" or "create_zip")
                    File.Move(result, output, overwrite: false);
                else
                    Directory.Move(result, output);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Reached only when the caller's token is not cancelled, so the timeout fired;
                // caller cancellation propagates unchanged.
                throw new TimeoutException("Az archívumfeladat túllépte a 30 perces időkorlátot.");
            }
            finally
            {
                // Kills the whole process tree if it is still running, then waits without a time
                // limit so the process is gone before the work directory is deleted.
                try { if (!child.HasExited) child.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                try { await child.WaitForExitAsync(CancellationToken.None); }
                catch (InvalidOperationException) { }
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encodedPassword);
            ProtectedArchiveWorker.RemovePrivateDirectory(work, parent, ".rentalor-protected-");
        }
    }

    /// <summary>
    /// Keeps at most four characters per line and reports on a newline only if three or fewer parse
    /// to 0–98. "42\n" reports 42; "100\n" is out of range; "12345\n" keeps "1234" and is dropped.
    /// A final line with no newline is never reported.
    /// </summary>
    private static async Task Drain(StreamReader reader, IProgress<double>? progress,
        CancellationToken token)
    {
        var buffer = new char[1024];
        var digits = new StringBuilder();
        int count;
        while ((count = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            for (int i = 0; i < count; i++)
            {
                if (buffer[i] == '\n')
                {
                    if (digits.Length <= 3 && int.TryParse(digits.ToString(), out int percent) &&
                        percent is >= 0 and <= 98)
                        progress?.Report(percent);
                    digits.Clear();
                }
                else if (digits.Length < 4) digits.Append(buffer[i]);
            }
        }
    }
}
