/*
 * Runs the two 7z tools behind IArchiveProcessor. file.7z packs a list of files into one archive
 * with an external 7-Zip executable, which must first match a fixed SHA-256. file.un7z unpacks a
 * single archive into a directory. Inputs stay open for the whole job, and work happens in a
 * uniquely named sibling directory of the output. Extraction in both tools goes through a separate
 * worker process. A newly created archive is extracted once by the worker as a check before it is
 * moved to the output. Cleanup of the work directory is attempted whatever the outcome.
 */
using System.Security.Cryptography;
using Belsarel.Rentalor.Core;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Archives;

/// <summary>A 7-Zip motort futtatja, és csak megerősített vagy ellenőrzöttséget követően publikál kimenetet.</summary>
public sealed class SevenZipArchiveProcessor(string workerExecutablePath, string? sevenZipExecutablePath = null) : IArchiveProcessor
{
    private readonly string workerPath = workerExecutablePath; private readonly string? sevenZipPath = sevenZipExecutablePath;
    private const long MaximumBytes = 5L * 1024 * 1024 * 1024;
    /// <summary>
    /// Compared with Convert.ToHexString output, which is uppercase, so this constant must stay
    /// uppercase hex.
    /// </summary>
    private const string EncoderSha256 = "EDBEE35370E14030E4C785CF88200F42DC651C1EB4217C1E3963C38A12F099B0";
    public bool CanProcess(string toolId) => toolId is "file.7z" or "file.un7z";
    public bool ProducesDirectory(string toolId) => toolId == "file.un7z";
    /// <summary>
    /// Unpacking writes a directory, so it gets no suffix, while packing gets ".7z".
    /// </summary>
    public string GetOutputSuffix(string toolId, ArchiveOptions options) => ProducesDirectory(toolId) ? "" : ".7z";

    public async Task ProcessAsync(string toolId, IReadOnlyList<string> paths, string temporaryOutput, ArchiveOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Rejects unknown tools, undefined compression values and empty or oversized path lists.
        // Unpacking accepts exactly one archive.
        if (!CanProcess(toolId) || !Enum.IsDefined(options.Compression) || paths.Count is < 1 or > 10000 || toolId == "file.un7z" && paths.Count != 1) throw new UserOperationException("Érvénytelen 7Z-feladat.");
        var output = Path.GetFullPath(temporaryOutput);
        // The temporary output must not exist yet, because the result is moved onto it at the end.
        if (File.Exists(output) || Directory.Exists(output)) throw new IOException("A kimenet már létezik.");
        FileStream? encoderLease = null; string? encoderPath = null;
        if (toolId == "file.7z")
        {
            encoderPath = Path.GetFullPath(sevenZipPath ?? RuntimeComponentPaths.Current.SevenZipExecutablePath);
            if (!File.Exists(encoderPath)) throw new UserOperationException("A 7-Zip motor hiányzik. Telepítsd vagy állítsd helyre az alkalmazáscsomagot.");
            // Opened with FileShare.Read and held until the finally block, so other handles cannot
            // write the executable between hashing and running it.
            encoderLease = new FileStream(encoderPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The lease is disposed only when hashing or the comparison fails. The rethrow keeps
            // the original exception.
            try { if (Convert.ToHexString(await SHA256.HashDataAsync(encoderLease, token).ConfigureAwait(false)) != EncoderSha256) throw new UserOperationException("A 7-Zip motor ellenőrzőösszege eltér a rögzített kiadástól."); }
            catch { encoderLease.Dispose(); encoderLease = null; throw; }
        }
        // The work directory sits beside the output so the final move stays in the same folder.
        // Its prefix must match the one passed to the cleanup in finally.
        var work = Path.Combine(Path.GetDirectoryName(output)!, ".sevenzip-" + Guid.NewGuid().ToString("N")); var leases = new List<FileStream>();
        try
        {
            long total = 0;
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested(); if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new UserOperationException("Hivatkozás nem archiválható.");
                // Each stream is added in path order, so leases[index] belongs to paths[index]
                // when copying later.
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); leases.Add(stream);
                // The 1 GiB per-file limit applies only when packing. An archive being unpacked is
                // bounded only by the 5 GiB total.
                if (toolId == "file.7z" && stream.Length > 1024L * 1024 * 1024) throw new UserOperationException("Egy 7Z-bemeneti fájl legfeljebb 1 GiB lehet.");
                total = checked(total + stream.Length);
                if (total > MaximumBytes) throw new UserOperationException("A bemenet legfeljebb 5 GiB lehet.");
            }
            Directory.CreateDirectory(work); var result = Path.Combine(work, toolId == "file.7z" ? "result.7z" : "result");
            if (toolId == "file.7z")
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // File names must be unique case-insensitively because every input is copied flat
                // into one folder. For example, "C:\a\x.txt" and "D:\X.TXT" would clash.
                foreach (var path in paths) { var name = Path.GetFileName(path); SevenZipWorker.ValidateRelativeName(name); if (!names.Add(name)) throw new UserOperationException("Azonos fájlnevek nem kerülhetnek egy archívumba."); }
                var input = Path.Combine(work, "input"); Directory.CreateDirectory(input);
                // Copies from the already-open lease rather than reopening the path. Progress
                // climbs to 20, for example 5, 10, 15 and 20 for four files.
                for (var index = 0; index < paths.Count; index++) { await using var copy = new FileStream(Path.Combine(input, Path.GetFileName(paths[index])), FileMode.CreateNew, FileAccess.Write, FileShare.None); await leases[index].CopyToAsync(copy, token); progress(20.0 * (index + 1) / paths.Count); }
                // Fast maps to level 1 and Maximum to 7. Every other defined value uses level 5.
                var level = options.Compression switch { ArchiveCompression.Fast => "1", ArchiveCompression.Maximum => "7", _ => "5" };
                // The working directory is the input folder, so "*" adds the copied files under
                // their bare names. The 7-Zip run is limited to 30 minutes.
                var encoderResult = await new ProcessRunner().RunAsync(new ProcessRequest(encoderPath!, ["a", "-t7z", "-mx=" + level,"-m0=lzma2","-md=32m","-mmt=2","-ms=off","-bd","-y", result, "*"], TimeSpan.FromMinutes(30), input), token);
                if (encoderResult.ExitCode != 0 || !File.Exists(result)) throw new UserOperationException("A 7Z létrehozása nem sikerült.");
                // The new archive is extracted into a scratch folder as a check. The archive is
                // moved to the output only if that extraction succeeds and the job was not
                // cancelled.
                progress(70); await ExtractWorkerAsync(result, Path.Combine(work, "verified"), token); token.ThrowIfCancellationRequested(); File.Move(result, output);
            }
            else { await ExtractWorkerAsync(Path.GetFullPath(paths[0]), result, token); token.ThrowIfCancellationRequested(); Directory.Move(result, output); }
            // Stays below 100, leaving the final step to the caller.
            progress(99);
        }
        finally { foreach (var stream in leases) stream.Dispose(); encoderLease?.Dispose(); await TemporaryDirectoryCleanup.TryDeleteAsync(work, Path.GetDirectoryName(output)!, ".sevenzip-").ConfigureAwait(false); }
    }

    private async Task ExtractWorkerAsync(string source, string output, CancellationToken token)
    {
        // Extraction runs in a separate process with a 1 GiB memory cap and a 5-minute limit, started by the "GO" line, so
        // an archive that exhausts resources only kills the worker.
        var result = await new ProcessRunner().RunAsync(new ProcessRequest(Path.GetFullPath(workerPath), ["--7z-worker", source, output], TimeSpan.FromMinutes(5), AppContext.BaseDirectory, MemoryLimit: 1024L * 1024 * 1024) { StandardInput = new MemoryStream("GO\n"u8.ToArray()) }, token);
        // Both a non-zero exit code and a missing output directory count as failure.
        if (result.ExitCode != 0 || !Directory.Exists(output)) throw new UserOperationException("A 7Z ellenőrzése vagy kibontása nem sikerült. Sérült, titkosított, túl nagy vagy nem biztonságos archívum.");
    }
}
