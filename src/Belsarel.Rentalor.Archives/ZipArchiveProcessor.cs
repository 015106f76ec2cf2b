/*
 * Packs a list of files into one ZIP, or extracts one ZIP into a directory, always writing to a
 * hidden sibling work path beside the requested output and moving it into place only after
 * success. All inputs are opened and size-checked first. Extraction validates every entry's name,
 * type, uniqueness, declared size and compression ratio before writing anything, then streams each
 * entry while checking its byte count and CRC-32. Any exception is captured, input streams are
 * disposed, the work path is removed, and the exception is rethrown with its original stack.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Archives;
public sealed class ZipArchiveProcessor : IArchiveProcessor
{
    /// <summary>
    /// Limits in bytes: 5 GiB for all inputs or extracted data together, 1 GiB for any single file
    /// or entry.
    /// </summary>
    private const long MaxTotal = 5L * 1024 * 1024 * 1024, MaxEntry = 1024L * 1024 * 1024;
    public bool CanProcess(string id) => id is "file.zip" or "file.unzip";
    public bool ProducesDirectory(string id) => id == "file.unzip";
    public string GetOutputSuffix(string id, ArchiveOptions options) => id == "file.zip" ? ".zip" : "";
    public async Task ProcessAsync(string id, IReadOnlyList<string> paths, string temporaryOutput, ArchiveOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Rejects unknown ids, undefined compression values, and path counts outside 1–10000.
        // Unzip needs exactly one source archive.
        if (!CanProcess(id) || !Enum.IsDefined(options.Compression) || paths.Count is < 1 or > 10000 || (id == "file.unzip" && paths.Count != 1)) throw new UserOperationException("Érvénytelen ZIP-feladat.");
        string target = Path.GetFullPath(temporaryOutput);
        // The final move needs a path that does not exist yet.
        if (File.Exists(target) || Directory.Exists(target)) throw new IOException("A kimenet már létezik.");
        // The work path sits in the target's own directory, so the final step is a rename there.
        // Its ".archive-" prefix matches the prefix passed to the cleanup calls.
        string work = Path.Combine(Path.GetDirectoryName(target)!, ".archive-" + Guid.NewGuid().ToString("N"));
        // Failures are stored in error rather than thrown, so disposal and cleanup below still
        // run.
        var inputs = new List<FileStream>(); Exception? error = null;
        try
        {
            long total = 0;
            foreach (string source in paths)
            {
                token.ThrowIfCancellationRequested();
                // Reparse points, such as symbolic links and junctions, are refused before they
                // are opened.
                if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new UserOperationException("Hivatkozás nem archiválható.");
                var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The stream is added before the size checks, so a rejected file is still disposed
                // at the end.
                inputs.Add(stream);
                if (stream.Length > MaxEntry) throw new UserOperationException("Egy fájl legfeljebb 1 GiB lehet.");
                // Example: six 1 GiB files pass the per-file check, but the sixth brings the total
                // to 6 GiB and fails.
                total = checked(total + stream.Length);
                if (total > MaxTotal) throw new UserOperationException("A bemenet összesen legfeljebb 5 GiB lehet.");
            }
            if (id == "file.zip")
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Entries use bare file names, so a/Report.txt and b/report.TXT collide under the
                // case-insensitive set.
                foreach (string source in paths) { string name = Path.GetFileName(source); ValidateName(name); if (!names.Add(name)) throw new UserOperationException("Azonos nevű fájlok nem kerülhetnek egy ZIP-be."); }
                var level = options.Compression switch { ArchiveCompression.Fast => CompressionLevel.Fastest, ArchiveCompression.Maximum => CompressionLevel.SmallestSize, _ => CompressionLevel.Optimal };
                var output = new FileStream(work, FileMode.CreateNew, FileAccess.Write, FileShare.None); Exception? writeError = null;
                // leaveOpen is true, so output can be disposed separately below even if creating
                // or writing the archive throws.
                try { using var archive = new ZipArchive(output, ZipArchiveMode.Create, true);
                    // inputs[i] matches paths[i]. Progress moves from 5 to 95; with 4 files it
                    // reports 27.5, 50, 72.5 and 95.
                    for (int i = 0; i < paths.Count; i++) { token.ThrowIfCancellationRequested(); var entry = archive.CreateEntry(Path.GetFileName(paths[i]), level); using var writer = entry.Open(); await inputs[i].CopyToAsync(writer, 81920, token).ConfigureAwait(false); progress(5 + 90.0 * (i + 1) / paths.Count); }
                } catch (Exception ex) { writeError = ex; }
                await output.DisposeAsync().ConfigureAwait(false);
                // Rethrows only after the output handle is closed, so cleanup can delete the work
                // file.
                if (writeError is not null) ExceptionDispatchInfo.Throw(writeError);
                token.ThrowIfCancellationRequested(); File.Move(work, target);
            }
            else
            {
                ZipContainerGuard.Validate(inputs[0]);
                using var archive = new ZipArchive(inputs[0], ZipArchiveMode.Read, true);
                if (archive.Entries.Count is < 1 or > 10000) throw new UserOperationException("A ZIP 1–10000 bejegyzést tartalmazhat.");
                // Maps each path, with any trailing slash removed, to whether it is a directory.
                // Keys ignore case, so "A/x" and "a/X" count as duplicates.
                var entryPaths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                long declared = 0;
                foreach (var entry in archive.Entries)
                {
                    bool directory = entry.FullName.EndsWith('/');
                    string path = directory ? entry.FullName[..^1] : entry.FullName;
                    ValidateName(path);
                    if (!entryPaths.TryAdd(path, directory)) throw new UserOperationException("Ismétlődő ZIP-útvonal.");
                    // The high 16 bits hold a Unix mode. Type 0 (none), 0x4000 (directory) and
                    // 0x8000 (regular file) are allowed. 0x400 is the Windows reparse-point
                    // attribute.
                    int type = (entry.ExternalAttributes >> 16) & 0xF000;
                    if (type is not (0 or 0x4000 or 0x8000) || (entry.ExternalAttributes & 0x400) != 0) throw new UserOperationException("A ZIP hivatkozást vagy különleges fájlt tartalmaz.");
                    declared = checked(declared + entry.Length);
                    // The ratio check allows at most 1000 times the compressed size. Math.Max lets
                    // a zero compressed length declare up to 1000 bytes. Directories must declare
                    // length 0.
                    if (entry.Length > MaxEntry || declared > MaxTotal || entry.Length > Math.Max(1, entry.CompressedLength) * 1000L || (directory && entry.Length != 0)) throw new UserOperationException("A ZIP kibontási korlátot lép túl (1 GiB/fájl, 5 GiB összesen, 1000× arány).");
                }
                foreach (string path in entryPaths.Keys)
                {
                    string[] parts = path.Split('/');
                    // Every proper prefix of a path must not be a file entry; a file "a" plus an
                    // entry "a/b" fails. Prefixes with no entry are allowed and created
                    // implicitly.
                    for (int i = 1; i < parts.Length; i++) if (entryPaths.TryGetValue(string.Join('/', parts.Take(i)), out bool directory) && !directory) throw new UserOperationException("Ütköző fájl- és mappaútvonal a ZIP-ben.");
                }
                Directory.CreateDirectory(work);
                long written = 0;
                for (int entryIndex = 0; entryIndex < archive.Entries.Count; entryIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var entry = archive.Entries[entryIndex];
                    string destination = Path.GetFullPath(Path.Combine(work, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // The appended separator keeps a sibling such as work + "x" from passing the
                    // prefix test.
                    if (!destination.StartsWith(work + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UserOperationException("Érvénytelen ZIP-útvonal.");
                    if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(destination); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // CreateNew throws if the file already exists.
                    var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None); Exception? writeError = null;
                    try { using var reader = entry.Open(); var buffer = new byte[81920]; long decompressed = 0; uint crc = uint.MaxValue; int read;
                        // Counts are checked during streaming, so an entry that exceeds its header
                        // stops at once. The CRC starts at all ones and uses the reflected table
                        // below.
                        while ((read = await reader.ReadAsync(buffer, token).ConfigureAwait(false)) != 0) { decompressed += read; written += read; if (decompressed > entry.Length || decompressed > MaxEntry || written > MaxTotal) throw new UserOperationException("A ZIP kibontott mérete eltér a fejlécétől."); foreach (byte b in buffer.AsSpan(0, read)) crc = (crc >> 8) ^ CrcTable[(crc ^ b) & 0xff]; await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false); }
                        // A short entry, or an inverted CRC that differs from the header, rejects
                        // the whole archive.
                        if (decompressed != entry.Length || ~crc != entry.Crc32) throw new UserOperationException("A ZIP CRC-ellenőrzése sikertelen; sérült archívum.");
                        progress(5 + 90.0 * (entryIndex + 1) / archive.Entries.Count);
                    } catch (Exception ex) { writeError = ex; }
                    await output.DisposeAsync().ConfigureAwait(false);
                    if (writeError is not null) ExceptionDispatchInfo.Throw(writeError);
                }
                token.ThrowIfCancellationRequested(); Directory.Move(work, target);
            }
        }
        catch (Exception exception) { error = exception; }
        // Inputs are closed before cleanup, which runs on success and on failure alike.
        foreach (var stream in inputs) stream.Dispose();
        // Both the file and the directory delete are attempted, since the work path is a file for
        // zip and a directory for unzip.
        await TemporaryDirectoryCleanup.TryDeleteFileAsync(work, Path.GetDirectoryName(target)!, ".archive-").ConfigureAwait(false); await TemporaryDirectoryCleanup.TryDeleteAsync(work, Path.GetDirectoryName(target)!, ".archive-").ConfigureAwait(false);
        if (error is not null) ExceptionDispatchInfo.Throw(error);
    }

    /// <summary>
    /// Rejects paths that are empty, too long, rooted, or contain backslashes, colons, empty or dot
    /// segments, control or wildcard characters, trailing dots or spaces, or reserved device names.
    /// </summary>
    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 || name.StartsWith('/') || name.Contains('\\') || name.Contains(':')) throw new UserOperationException("Nem biztonságos ZIP-útvonal.");
        foreach (string segment in name.Split('/'))
        {
            // The stem is the text before the first dot, uppercased, so "nul.txt" gives NUL and is
            // rejected.
            string stem = segment.Split('.')[0].ToUpperInvariant();
            // COM and LPT names are rejected for digits 1–9 and for superscripts ¹²³.
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') || segment.Any(static c => c < 32 || "<>\"|?*".Contains(c)) || stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && "123456789¹²³".Contains(stem[3])))
                throw new UserOperationException("Nem biztonságos vagy fenntartott ZIP-fájlnév.");
        }
    }
    /// <summary>
    /// Standard CRC-32 lookup table built from the reversed polynomial 0xEDB88320, one value for
    /// each byte.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(static value => { uint c = (uint)value; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }).ToArray();
}
