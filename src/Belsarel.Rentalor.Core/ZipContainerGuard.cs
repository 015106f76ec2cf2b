using System.Buffers.Binary;

namespace Belsarel.Rentalor.Core;

/// <summary>
/// Checks a ZIP container's structure before ZipArchive reads it: one end record at the very end, a single disk,
/// a central directory that ends where the end record starts, no data before the first entry, and every entry's local
/// header in place, named as in the directory, unencrypted, and not overlapping another entry. Leaves the stream at 0.
/// </summary>
public static class ZipContainerGuard
{
    private const uint Local = 0x04034B50, Central = 0x02014B50, End = 0x06054B50, End64 = 0x06064B50, Locator64 = 0x07064B50;

    public static void Validate(Stream stream)
    {
        // 22 bytes is the smallest possible end record, which is an end record with no comment.
        if (!stream.CanSeek || !stream.CanRead || stream.Length < 22) Fail();
        long length = stream.Length;
        // Searches the last 22 + 65,535 bytes, the end record plus the longest comment its 16-bit
        // length field allows.
        var tail = Read(stream, length - Math.Min(length, 22 + 65535), (int)Math.Min(length, 22 + 65535));
        long tailStart = length - tail.Length, end = -1;
        // The end record is the last one whose comment reaches exactly to the end of the file.
        for (int i = tail.Length - 22; i >= 0 && end < 0; i--)
            if (U32(tail, i) == End && i + 22 + U16(tail, i + 20) == tail.Length) end = tailStart + i;
        if (end < 0) Fail();
        var record = Read(stream, end, 22);
        // Disk numbers must be 0, and entries on this disk must equal the total, so split archives
        // are refused.
        if (U16(record, 4) != 0 || U16(record, 6) != 0 || U16(record, 8) != U16(record, 10)) Fail();
        long count = U16(record, 10), size = U32(record, 12), offset = U32(record, 16), directoryEnd = end;
        // A ZIP64 locator sits exactly 20 bytes before the end record. When present, its values
        // replace the saturated 16- and 32-bit fields.
        if (end >= 20 && U32(Read(stream, end - 20, 20), 0) == Locator64)
        {
            var locator = Read(stream, end - 20, 20);
            long position = (long)U64(locator, 8);
            // The 56-byte ZIP64 end record must end before the locator starts.
            if (U32(locator, 4) != 0 || U32(locator, 16) > 1 || position < 0 || position > end - 20 - 56) Fail();
            var zip64 = Read(stream, position, 56);
            if (U32(zip64, 0) != End64 || U32(zip64, 16) != 0 || U32(zip64, 20) != 0 || U64(zip64, 24) != U64(zip64, 32)) Fail();
            count = (long)U64(zip64, 32); size = (long)U64(zip64, 40); offset = (long)U64(zip64, 48); directoryEnd = position;
        }
        if (count < 0 || size < 0 || offset < 0 || offset + size != directoryEnd) Fail();
        // A directory above int.MaxValue bytes throws OverflowException from the checked cast, not
        // the user error.
        var directory = Read(stream, offset, checked((int)size));
        var entries = new List<(long Start, long End)>();
        int at = 0;
        for (long n = 0; n < count; n++)
        {
            if (at + 46 > directory.Length || U32(directory, at) != Central) Fail();
            int flags = U16(directory, at + 8), method = U16(directory, at + 10), nameLength = U16(directory, at + 28);
            int extraLength = U16(directory, at + 30), commentLength = U16(directory, at + 32);
            long compressed = U32(directory, at + 20), start = U32(directory, at + 42);
            // Flag bits 0 and 6 mark encryption. Methods 0, 8 and 9 are stored, deflate and
            // deflate64. The disk-start field must be 0.
            if ((flags & 0x41) != 0 || method is not (0 or 8 or 9) || U16(directory, at + 34) != 0) Fail();
            if (at + 46 + nameLength + extraLength + commentLength > directory.Length) Fail();
            var name = directory.AsSpan(at + 46, nameLength);
            // ZIP64 sizes and offsets live in the extra field when the 32-bit value is saturated.
            var extra = directory.AsSpan(at + 46 + nameLength, extraLength);
            if (compressed == uint.MaxValue || start == uint.MaxValue) Zip64Extra(extra, U32(directory, at + 24) == uint.MaxValue, ref compressed, ref start);
            // The local header must end before the central directory begins.
            if (start < 0 || start + 30 > offset) Fail();
            var header = Read(stream, start, 30);
            if (U32(header, 0) != Local || U16(header, 26) != nameLength) Fail();
            if (!Read(stream, start + 30, nameLength).AsSpan().SequenceEqual(name)) Fail();
            // The entry runs through the local header, name, local extra field and compressed
            // data.
            long dataEnd = start + 30 + nameLength + U16(header, 28) + compressed;
            if (dataEnd > offset) Fail();
            entries.Add((start, dataEnd));
            at += 46 + nameLength + extraLength + commentLength;
        }
        // Every directory byte must be consumed, so no gap or trailing data is tolerated.
        if (at != directory.Length) Fail();
        // Sorting by start, then end, lets neighbouring entries be checked for overlap in one
        // pass.
        entries.Sort();
        if (entries.Count > 0 && entries[0].Start != 0) Fail();
        for (int i = 1; i < entries.Count; i++) if (entries[i].Start < entries[i - 1].End) Fail();
        stream.Position = 0;
    }

    private static void Zip64Extra(ReadOnlySpan<byte> extra, bool uncompressedSaturated, ref long compressed, ref long start)
    {
        while (extra.Length >= 4)
        {
            int id = BinaryPrimitives.ReadUInt16LittleEndian(extra), length = BinaryPrimitives.ReadUInt16LittleEndian(extra[2..]);
            if (4 + length > extra.Length) Fail();
            var data = extra.Slice(4, length);
            if (id == 1)
            {
                // The ZIP64 field stores values in a fixed order, uncompressed size first. It is
                // skipped when that size is not saturated.
                int position = uncompressedSaturated ? 8 : 0;
                if (compressed == uint.MaxValue) { if (position + 8 > data.Length) Fail(); compressed = (long)BinaryPrimitives.ReadUInt64LittleEndian(data[position..]); position += 8; }
                if (start == uint.MaxValue) { if (position + 8 > data.Length) Fail(); start = (long)BinaryPrimitives.ReadUInt64LittleEndian(data[position..]); }
                return;
            }
            extra = extra[(4 + length)..];
        }
        // A saturated value with no ZIP64 field to supply it is refused.
        Fail();
    }

    private static byte[] Read(Stream stream, long position, int count)
    {
        // Every read is bounds-checked, so offsets taken from the archive cannot seek past the
        // end.
        if (position < 0 || position + count > stream.Length) Fail();
        var buffer = new byte[count];
        stream.Position = position;
        stream.ReadExactly(buffer);
        return buffer;
    }

    private static uint U32(byte[] data, int index) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(index));
    private static ulong U64(byte[] data, int index) => BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(index));
    private static int U16(byte[] data, int index) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(index));

    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Fail() => throw new UserOperationException("A ZIP-tároló szerkezete érvénytelen vagy nem támogatott.");
}
