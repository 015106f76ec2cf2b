/*
 * Outcome of ProcessRunner.RunAsync: exit code, captured output texts and truncation flags.
 */
namespace Belsarel.Rentalor.Core.Engines;

public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError, bool StandardOutputTruncated, bool StandardErrorTruncated);
