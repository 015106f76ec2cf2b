/*
 * This is the worker-process side of 7z extraction. Run checks its arguments and waits for a "GO"
 * line on standard input before doing anything. Extract first validates every entry's name, type,
 * size and CRC presence, and only then writes files, re-checking sizes and each file's CRC32 as it
 * streams. Any exception becomes exit code 1, which SevenZipArchiveProcessor treats as a failed
 * extraction. ValidateRelativeName is also used by the archive creator to reject names that are
 * rooted, climb upward or are invalid on Windows.
 */
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common.SevenZip;
using SharpCompress.Readers;

namespace Belsarel.Rentalor.Archives;

/// <summary>A külön folyamatban futó 7-Zip-kibontó belépési pontja.</summary>
public static class SevenZipWorker
{
    private const long MaximumBytes = 5L * 1024 * 1024 * 1024;
    /// <summary>
    /// A 256-entry lookup table for the reflected IEEE CRC32 with polynomial 0xEDB88320, used byte
    /// by byte during extraction.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(value => { uint current = (uint)value; for (var bit = 0; bit < 8; bit++) current = (current >> 1) ^ ((current & 1) != 0 ? 0xedb88320U : 0); return current; }).ToArray();

    /// <summary>Protokolljelre vár, majd kibontja az archívumot, és a belső CRC-vel ellenőrzi a kibontott fájlokat.</summary>
    public static int Run(string[] args)
    {
        // Exit code 2 means bad arguments, 3 means the start line was not "GO", 1 means extraction
        // failed and 0 means success.
        if (args.Length != 3 || args[0] != "--7z-worker") return 2;
        if (Console.ReadLine() != "GO") return 3;
        try
        {
            Extract(args[1], args[2]);
            return 0;
        }
        catch { return 1; }
    }

    private static void Extract(string source, string output)
    {
        // Both paths must be fully qualified, and the output must not exist, so nothing is written
        // into an existing folder.
        if (!Path.IsPathFullyQualified(source) || !Path.IsPathFullyQualified(output) || File.Exists(output) || Directory.Exists(output)) throw new InvalidDataException();
        using var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read); if (sourceStream.Length > MaximumBytes) throw new InvalidDataException();
        // LeaveStreamOpen leaves disposal to the using on sourceStream.
        using var archive = SevenZipArchive.Open(sourceStream, new ReaderOptions { LeaveStreamOpen = true, LookForHeader = false });
        // Taking 10001 entries is enough to detect an archive with more than 10000 without
        // enumerating all of them.
        var entries = archive.Entries.Cast<SevenZipArchiveEntry>().Take(10001).ToArray(); if (entries.Length is < 1 or > 10000) throw new InvalidDataException();
        var structure = new Dictionary<string,bool>(StringComparer.OrdinalIgnoreCase); long total = 0; // A belső címkéket kibontás előtt rögzíti, hogy lemezről ne lehessen őket kicserélni.
        foreach (var entry in entries)
        {
            // The high 16 bits of the attributes carry a Unix mode. Masking with 0xF000 keeps its
            // file-type bits.
            var name = ValidateRelativeName(entry.Key ?? ""); var attributes = entry.Attrib ?? 0; var unixMode = (attributes >> 16) & 0xF000U; var extendedMode = (uint)((entry.ExtendedAttrib ?? 0) >> 16) & 0xF000U;
            // Rejects encrypted, anti and link entries, the Windows reparse-point bit 0x400, and
            // Unix types other than directory (0x4000) or regular file (0x8000) matching the
            // entry. It also rejects duplicate names, sizes over 1 GiB, and non-empty files
            // without a stored CRC, which the later check needs.
            if (entry.IsEncrypted || entry.IsAnti || entry.LinkTarget is not null || (attributes & 0x400) != 0 || unixMode != 0 && unixMode != (entry.IsDirectory ? 0x4000u : 0x8000u) || extendedMode != 0 && extendedMode != (entry.IsDirectory ? 0x4000u : 0x8000u) || !structure.TryAdd(name, entry.IsDirectory) || entry.Size<0 || entry.Size>1024L*1024*1024 || entry.Size>0 && entry.Crc==0) throw new InvalidDataException();
            total = checked(total + entry.Size); if (total>MaximumBytes) throw new InvalidDataException();
        }
        // Walks every ancestor of each name. For example, a file "a" together with "a/b" throws,
        // because a file cannot contain entries.
        foreach (var name in structure.Keys) { var prefix = name; while (true) { var slash = prefix.LastIndexOf('/'); if (slash < 0) break; prefix = prefix[..slash]; if (structure.TryGetValue(prefix, out var isDirectory) && !isDirectory) throw new InvalidDataException(); } }
        // The trailing separator keeps the prefix check from matching a sibling such as "out2"
        // when the root is "out".
        Directory.CreateDirectory(output); var root = Path.GetFullPath(output).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var reader = archive.ExtractAllEntries(); var extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var buffer = new byte[64 * 1024]; long extractedTotal = 0;
        while (reader.MoveToNextEntry())
        {
            // Every extracted entry must have been seen in the pre-scan and may appear only once.
            var current = reader.Entry; var name = ValidateRelativeName(current.Key ?? ""); if (!structure.ContainsKey(name) || !extracted.Add(name)) throw new InvalidDataException();
            // The resolved path must stay under the output root.
            var destination = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar))); if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            if (current.IsDirectory) Directory.CreateDirectory(destination); else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!); using var stream = reader.OpenEntryStream(); using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None); uint crc = uint.MaxValue; long written=0; int count; // Az IEEE CRC32 futó értéke a CRC-táblával.
                // The limits are checked before each chunk is written, so an entry longer than its
                // declared size stops at the first overflowing chunk.
                while((count=stream.Read(buffer))>0){written=checked(written+count);extractedTotal=checked(extractedTotal+count);if(written>current.Size||written>1024L*1024*1024||extractedTotal>MaximumBytes)throw new InvalidDataException();for(var index=0;index<count;index++)crc=CrcTable[(crc^buffer[index])&0xff]^(crc>>8);target.Write(buffer,0,count);}
                // The running value is inverted to get the final CRC32, which must match the
                // stored CRC along with the exact declared size.
                if(written!=current.Size||~crc!=(uint)current.Crc)throw new InvalidDataException();
            }
        }
        // Every pre-scanned entry must have been extracted.
        if (extracted.Count != structure.Count) throw new InvalidDataException();
    }

    internal static string ValidateRelativeName(string name)
    {
        // Backslashes become slashes and a trailing slash is dropped, so "dir\sub\" is checked as
        // "dir/sub". The length must be 1 to 2000.
        name = name.Replace('\\', '/').TrimEnd('/'); if (name.Length is > 2000 or 0 || name.StartsWith('/') || Path.IsPathRooted(name)) throw new InvalidDataException();
        // Each segment must be non-blank and at most 240 characters. It cannot be "." or "..", end
        // in a dot or space, or contain control or reserved characters. Its part before the first
        // dot cannot be a device name, so "NUL.txt" or "com1.log" is rejected.
        foreach (var part in name.Split('/')) { if (string.IsNullOrWhiteSpace(part) || part.Length > 240 || part == "." || part == ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c=>char.IsControl(c)||"<>:\"|?*".Contains(c))) throw new InvalidDataException(); var device=part.Split('.')[0].ToUpperInvariant(); if(device is "CON" or "PRN" or "AUX" or "NUL" || device.Length==4&&(device.StartsWith("COM")||device.StartsWith("LPT"))&&"123456789¹²³".Contains(device[3])) throw new InvalidDataException(); }
        return name;
    }
}
