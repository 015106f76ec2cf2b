using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Media;

/// <summary>
/// Paths and the private staging folder of the join job: only plain local paths are used, and the staging folder is
/// a randomly named sibling of the output whose size is kept within the job's 20 GiB budget.
/// </summary>
internal static class UnifiedMediaFiles
{
    private const string Prefix = ".rentalor-unified-";
    private const long Budget = 21_474_836_480L;

    /// <summary>
    /// A fully qualified local path: UNC and device paths (\\), alternate data streams (a colon after the drive)
    /// and control characters are refused.
    /// </summary>
    public static string LocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl) || !Path.IsPathFullyQualified(path))
            throw new UserOperationException("Csak teljes helyi fájlelérési utak használhatók.");
        var full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.AsSpan(2).Contains(':'))
            throw new UserOperationException("Csak közvetlen helyi médiafájl választható.");
        return full;
    }

    public static string CreatePrivateDirectory(string parent)
    {
        var directory = Path.Combine(parent, Prefix + Guid.NewGuid().ToString("N"));
        // CreateDirectory succeeds on an existing folder, so a folder that already has this random name is refused.
        if (Directory.Exists(directory) || File.Exists(directory)) throw new UserOperationException("Az ideiglenes munkaterület nem hozható létre.");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// The bytes the staging folder holds. Only plain files may be in it: a subfolder, a link, or more than the
    /// 20 GiB budget throws.
    /// </summary>
    public static long MeasurePrivateDirectory(string directory)
    {
        long total = 0;
        foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            if (entry is not FileInfo file || (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UserOperationException("Az ideiglenes munkaterületen nem várt elem jelent meg.");
            total += file.Length;
            if (total > Budget) throw new UserOperationException("Az ideiglenes munkaterület túllépte a 20 GiB-os keretet.");
        }
        return total;
    }

    /// <summary>Removes a staging folder, but only one this class named, directly inside the given parent.</summary>
    public static void RemovePrivateDirectory(string directory, string parent)
    {
        var full = Path.GetFullPath(directory);
        if (!string.Equals(Path.GetDirectoryName(full), Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)), StringComparison.Ordinal)
            || !Path.GetFileName(full).StartsWith(Prefix, StringComparison.Ordinal))
            throw new InvalidOperationException("Csak a saját ideiglenes munkaterület törölhető.");
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }
}
