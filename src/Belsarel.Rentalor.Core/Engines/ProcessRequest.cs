namespace Belsarel.Rentalor.Core.Engines;

/// <summary>
/// One run of an outside program. <see cref="StandardOutputLimitBytes"/> caps the captured standard output,
/// <see cref="StandardErrorLineLimit"/> the captured standard error (in characters); past either the result says
/// it was truncated. <see cref="StandardOutputLine"/> sees every output line, and an exception it throws stops the run.
/// <see cref="MemoryLimit"/> stops the program when its own working set grows past it.
/// </summary>
public sealed record ProcessRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    TimeSpan Timeout,
    string? WorkingDirectory = null,
    int StandardOutputLimitBytes = 1_048_576,
    Action<string>? StandardOutputLine = null,
    long? MemoryLimit = null,
    IReadOnlyDictionary<string, string>? Environment = null,
    int StandardErrorLineLimit = 65_536)
{
    /// <summary>Variables to set, or with a null value to remove, on top of <see cref="Environment"/>.</summary>
    public IReadOnlyDictionary<string, string?>? EnvironmentOverrides { get; init; }
    /// <summary>Copied to the program's standard input, which is then closed; without it the input is closed at once.</summary>
    public Stream? StandardInput { get; init; }
}
