using System.Globalization;
using Belsarel.Rentalor.Core.Engines;

namespace Belsarel.Rentalor.Core;

/// <summary>
/// Keeps the diagnostic output of failed engine runs in a log file on this computer only
/// (LocalApplicationData/Belsarel/Rentalor/commands.log), so the user sees a short message while the details stay
/// available. Writing the log never fails the job: a log that cannot be written is skipped.
/// </summary>
public static class LocalCommandLog
{
    private const long MaximumLogBytes = 1_048_576;
    private const int MaximumEntryCharacters = 8192;
    private static readonly Lock gate = new();

    public static void Write(ProcessResult result, string category)
    {
        ArgumentNullException.ThrowIfNull(result);
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belsarel", "Rentalor");
            string path = Path.Combine(folder, "commands.log");
            string detail = result.StandardError.Trim();
            if (detail.Length > MaximumEntryCharacters) detail = detail[..MaximumEntryCharacters];
            string entry = string.Create(CultureInfo.InvariantCulture,
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{category}] exit {result.ExitCode}{(result.StandardErrorTruncated ? " (stderr truncated)" : "")}{Environment.NewLine}{detail}{Environment.NewLine}");
            lock (gate)
            {
                Directory.CreateDirectory(folder);
                // The log starts over when it would pass 1 MiB, so it never grows without bound.
                var info = new FileInfo(path);
                if (info.Exists && info.Length > MaximumLogBytes) File.WriteAllText(path, entry);
                else File.AppendAllText(path, entry);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
