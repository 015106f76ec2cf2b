/*
 * Adapts two protected-archive tool ids to the shared processor interface and routes creation and
 * extraction to a ProtectedArchiveService built from the two executable paths. Each run needs a
 * password in the options and wraps the progress callback as an IProgress. Extraction produces a
 * directory and takes exactly one source path.
 */
using System.Text.Json;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.ProtectedArchives;

public sealed class ProtectedArchiveProcessor(string workerExecutablePath, string encoderExecutablePath) : IArchiveProcessor
{
    private readonly ProtectedArchiveService service = new(workerExecutablePath, encoderExecutablePath);

    public bool CanProcess(string toolId) => toolId is "file.protect_archive" or "file.open_protected_archive";
    public bool ProducesDirectory(string toolId) => toolId == "file.open_protected_archive";
    /// <summary>
    /// Creation yields a .7z file; extraction adds no suffix because its output is a directory.
    /// </summary>
    public string GetOutputSuffix(string toolId, ArchiveOptions options) => toolId switch
    {
        "file.protect_archive" => ".7z",
        "file.open_protected_archive" => "",
        _ => throw new UserOperationException("Ismeretlen védett archívumművelet.")
    };
    public Task ProcessAsync(string toolId, IReadOnlyList<string> paths, string temporaryOutput,
        ArchiveOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Checked before the tool id is matched, so a missing password fails even for an unknown
        // id.
        if (options.Password is not ArchivePassword password)
        {
            throw new UserOperationException("A védett archívumhoz újra meg kell adni a jelszót.");
        }

        IProgress<double> percent = new InlineProgress(progress);
        return toolId switch
        {
            "file.protect_archive" => service.CreateAsync(paths, temporaryOutput, password, percent, token),
            "file.open_protected_archive" when paths.Count == 1 => service.ExtractAsync(paths[0], temporaryOutput, password, percent, token),
            "file.open_protected_archive" => throw new UserOperationException("Egyszerre egyetlen védett 7Z-archívum bontható ki."),
            _ => throw new UserOperationException("Ismeretlen védett archívumművelet.")
        };
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// to a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress(Action<double> report) : IProgress<double> { public void Report(double value) => report(value); }
}

internal sealed record WorkerRequest(string Operation, string[] Sources, string Output, string Encoder);
