/*
 * Turns a Windows folder into a manifest in two passes. A recursive walk records every directory
 * and file with its size and last write time, pinning each one through a shared lease set. A
 * second pass reads each file from that lease set to fill in its SHA-256. The walk stops with a
 * user-facing error on more than 10000 entries, files over 1 GiB, more than 5 GiB in total,
 * reparse points or case-insensitive name collisions. Progress is 5 after the walk, climbs with
 * the bytes hashed and reaches 100 once the manifest is built.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Archives;

/// <summary>Egy vizsgált mappa pillanatképét és SHA-256 tartalomtábláját illeszkedő feladattá alakítja.</summary>
public sealed class FolderArchiveScanService
{
    /// <summary>Bejárja a mappafát, majd mindegyik fájlt tartalomazonosításhoz megnyitja és kiolvassa; a két kör közötti állapotcsere esélyét zárolvista csökkenti.</summary>
    public Task<FolderArchiveManifest> ScanAsync(string rootPath, Action<double>? progress = null, CancellationToken token = default)
    {
        if (!OperatingSystem.IsWindows()) throw new UserOperationException("A mappaarchiváláshoz Windows szükséges.");
        // The platform check is repeated inside the delegate so the Windows-only ScanWindows is
        // reached only under the same guard. A null progress becomes a no-op callback.
        return Task.Run(() => { if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(); return ScanWindows(rootPath, progress ?? (_ => { }), token); }, token);
    }

    [SupportedOSPlatform("windows")]
    private static async Task<FolderArchiveManifest> ScanWindows(string requested, Action<double> progress, CancellationToken token)
    {
        // The trailing separator is trimmed so that GetFileName returns the folder name, for
        // example "C:\Data\Photos\" gives "Photos", which becomes the first segment of every
        // relative path.
        var root = Path.TrimEndingDirectorySeparator(FolderArchiveFiles.LocalPath(requested));
        var rootName = Path.GetFileName(root); FolderArchiveManifest.ValidateName(rootName);
        using var leases = new FolderArchiveLeaseSet(); leases.PinDirectory(root);
        // names holds relative paths case-insensitively. total sums file sizes for the 5 GiB limit
        // and later scales the hashing progress.
        var entries = new List<FolderArchiveEntry>(); var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        void walk(string path, string relative)
        {
            token.ThrowIfCancellationRequested(); FolderArchiveManifest.ValidateName(relative);
            if (entries.Count >= 10000 || !names.Add(relative)) throw new UserOperationException("A mappafa túl nagy vagy kis- és nagybetűkkel ütköző útvonalat tartalmaz.");
            var attributes = File.GetAttributes(path); if ((attributes & FileAttributes.ReparsePoint) != 0) throw new UserOperationException("Hivatkozás vagy átirányított mappa nem kerülhet az archívumba.");
            if ((attributes & FileAttributes.Directory) != 0)
            {
                leases.PinDirectory(path); entries.Add(new FolderArchiveEntry(relative, true, 0, File.GetLastWriteTimeUtc(path).Ticks, ""));
                // At most 10001 children are enumerated, which is enough to detect overflow.
                // Sorting case-insensitively and then ordinally gives a fixed entry order.
                var children = Directory.EnumerateFileSystemEntries(path).Take(10001).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ThenBy(p => p, StringComparer.Ordinal).ToArray();
                // Rejects children that exceed the remaining capacity, for example 9990 entries
                // plus 11 children gives 11 > 10.
                if (children.Length > 10000 - entries.Count) throw new UserOperationException("A mappafa legfeljebb 10000 bejegyzést tartalmazhat.");
                foreach (var child in children) walk(child, relative + "/" + Path.GetFileName(child));
                return;
            }
            // The checked addition turns a size overflow into an OverflowException instead of
            // wrapping past the 5 GiB check.
            var stream = leases.OpenFile(path); total = checked(total + stream.Length);
            if (stream.Length > 1024L * 1024 * 1024 || total > 5L * 1024 * 1024 * 1024) throw new UserOperationException("Legfeljebb 1 GiB-os fájlok és összesen 5 GiB archiválható.");
            entries.Add(new FolderArchiveEntry(relative, false, stream.Length, File.GetLastWriteTimeUtc(path).Ticks, ""));
        }
        walk(root, rootName);
        long read = 0; progress(5);
        for (int index = 0; index < entries.Count; index++)
        {
            token.ThrowIfCancellationRequested(); var entry = entries[index]; if (entry.IsDirectory) continue;
            // Strips the root name and its slash from the relative path. For example,
            // "Photos/a/b.jpg" with root "C:\Data\Photos" becomes "C:\Data\Photos\a\b.jpg".
            var path = Path.Combine(root, entry.RelativePath[(rootName.Length + 1)..].Replace('/', Path.DirectorySeparatorChar));
            var stream = leases.OpenFile(path); stream.Position = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = new byte[64 * 1024]; int count;
            // Maps hashed bytes onto the 5–99 range, for example 100 of 200 bytes gives 52.
            // Math.Max avoids dividing by zero when all files are empty.
            while ((count = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0) { hash.AppendData(buffer, 0, count); read += count; progress(5 + 94.0 * read / Math.Max(1, total)); }
            // Stores the hash as uppercase hex and rewinds the stream for later readers.
            entries[index] = entry with { Sha256 = Convert.ToHexString(hash.GetHashAndReset()) }; stream.Position = 0;
        }
        token.ThrowIfCancellationRequested(); var manifest = new FolderArchiveManifest(root, entries); progress(100); return manifest;
    }
}
