namespace Belsarel.Rentalor.Core;

/// <summary>
/// Removes a work folder or file, but only one that lies directly in <c>root</c> and whose name starts with
/// <c>prefix</c>, so a wrong path can never delete anything else. Never throws: it runs in finally blocks, and retries
/// briefly while another process still holds the item.
/// </summary>
public static class TemporaryDirectoryCleanup
{
    public static Task TryDeleteAsync(string path, string? root, string prefix) => TryAsync(path, root, prefix, full => { if (Directory.Exists(full)) Directory.Delete(full, true); });

    public static Task TryDeleteFileAsync(string path, string? root, string prefix) => TryAsync(path, root, prefix, full => { if (File.Exists(full)) File.Delete(full); });

    private static async Task TryAsync(string path, string? root, string prefix, Action<string> delete)
    {
        string full, parent;
        try
        {
            if (root is null) return;
            full = Path.GetFullPath(path); parent = Path.GetFullPath(root);
            if (!string.Equals(Path.GetDirectoryName(full), Path.TrimEndingDirectorySeparator(parent), StringComparison.Ordinal)
                || !Path.GetFileName(full).StartsWith(prefix, StringComparison.Ordinal) || prefix.Length == 0) return;
            // A link in the work path is removed as a link, never followed.
            if (new FileInfo(full) is { Exists: true, LinkTarget: not null } || new DirectoryInfo(full) is { Exists: true, LinkTarget: not null }) { File.Delete(full); return; }
        }
        catch (Exception) { return; }
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try { delete(full); return; }
            catch (Exception) when (attempt < 4) { await Task.Delay(200 * (attempt + 1)).ConfigureAwait(false); }
            catch (Exception) { }
        }
    }
}
