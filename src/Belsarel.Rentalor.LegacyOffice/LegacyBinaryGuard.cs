/*
 * Checks the streams of a DOC, XLS or PPT file for macros, encryption, external links, embedded
 * objects and active fields. It fails with a UserOperationException on the first hit and returns
 * normally otherwise. Validate picks a walker by extension: Word reads the FIB and its tables,
 * Excel walks BIFF records and formula tokens, and PowerPoint recurses into container records.
 * Reads go through U16 and U32, which slice their input. Truncated data therefore throws range or
 * index exceptions, which Validate turns into a structural error, as it does with overflow from
 * checked casts.
 */
using System.Buffers.Binary;
using System.Text;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.LegacyOffice;

internal static class LegacyBinaryGuard {
    /// <summary>
    /// The extension match is exact and case-sensitive, so ".DOC" reaches the default branch and is
    /// refused.
    /// </summary>
    internal static void Validate(IReadOnlyDictionary<string, byte[]> streams, string extension, CancellationToken token) {
        try {
            switch (extension) {
                case ".doc":
                    Word(streams, token);
                    break;
                case ".xls":
                    Excel(Get(streams, "Workbook"), token);
                    break;
                case ".ppt":
                    byte[] user = Get(streams, "Current User");
                    if (U32(user, 12) != 0xE391_C05F)
                        Fail("Titkosított vagy ismeretlen PowerPoint-fájl.");
                    // One counter is shared by reference across all recursion levels, so the
                    // record cap applies to the whole document.
                    int count = 0;
                    PowerPoint(Get(streams, "PowerPoint Document"), 0, ref count, token);
                    break;
                default:
                    Fail("Csak DOC, XLS és PPT fájlok használhatók.");
                    break;
            }
        } catch (Exception error) when (error is ArgumentOutOfRangeException or IndexOutOfRangeException) {
            Fail("A régi dokumentum bináris szerkezete hiányos.");
        } catch (OverflowException) {
            Fail("A régi dokumentum bináris méretadata hibás.");
        }
    }

    private static void Word(IReadOnlyDictionary<string, byte[]> streams, CancellationToken token) {
        byte[] word = Get(streams, "WordDocument");
        ushort flags = U16(word, 0x0A);
        if (U16(word, 0) != 0xA5EC || U16(word, 2) is < 0x00C1 or > 0x0112 || (flags & 0x8100) != 0)
            Fail("Word 97–2007 bináris, nem titkosított DOC szükséges.");
        byte[] table = Get(streams, (flags & 0x0200) != 0 ? "1Table" : "0Table");
        int offset = 32;
        // Part reads a 32-bit start and a 32-bit length at offset + index * 8 and slices the table
        // stream with them. A zero length gives an empty span whatever the start. Part captures
        // offset, so it is valid only after offset has moved past the count word below.
        ReadOnlySpan<byte> Part(int index) {
            int at = offset + index * 8;
            uint count = U32(word, at + 4);
            return count == 0 ? default : table.AsSpan(checked((int)U32(word, at)), checked((int)count));
        }
        // These two lines skip counted arrays of 2-byte and then 4-byte entries. With 14 at offset
        // 32, offset becomes 62; with 22 at 62, it becomes 62 + 2 + 88 = 152.
        offset += 2 + U16(word, offset) * 2;
        offset += 2 + U16(word, offset) * 4;
        ushort fcLcbCount = U16(word, offset);
        offset += 2;
        // The pair count must lie in 0x5D–0x100, and all its pairs must fit in the stream.
        if (fcLcbCount is < 0x005D or > 0x0100 || offset + fcLcbCount * 8 > word.Length)
            Fail("A DOC FIB táblája nem támogatott.");
        foreach (int index in new[] { 0x14, 0x18, 0x1A, 0x55 })
            if (!Part(index).IsEmpty)
                Fail("Makróparancs vagy ActiveX-vezérlő található a DOC-fájlban.");
        // A field table is count + 1 four-byte positions followed by count two-byte descriptors,
        // so 22 bytes give count 3, with descriptors at 16, 18 and 20. A descriptor whose low five
        // bits are 0x13 opens a field, and its second byte is checked.
        foreach (int index in new[] { 0x10, 0x11, 0x12, 0x13, 0x30, 0x39, 0x3B }) {
            token.ThrowIfCancellationRequested();
            ReadOnlySpan<byte> span = Part(index);
            if (span.IsEmpty)
                continue;
            if (span.Length < 4 || (span.Length - 4) % 6 != 0)
                Fail("A DOC mezőlistája sérült.");
            int count = (span.Length - 4) / 6;
            int chars = (count + 1) * 4;
            for (int i = 0; i < count; i++)
                if ((span[chars + i * 2] & 0x1F) == 0x13) {
                    byte fieldType = span[chars + i * 2 + 1];
                    if (fieldType is 0x00 or 0x01 or 0x24 or 0x28 or 0x2D or 0x2E or 0x30 or 0x33 or 0x37 or 0x38 or 0x3A or 0x43 or 0x44 or 0x51 or 0x57 or 0x58 or 0x5B || fieldType > 0x60)
                        Fail("Külső tartalomra, makróra vagy objektumra hivatkozó Word-mező nem támogatott.");
                }
        }
        ValidateWordFieldText(word, Part(0x21), token);
        ReadOnlySpan<byte> associated = Part(0x20);
        if (associated.IsEmpty)
            return;
        // The table needs the marker 0xFFFF, 18 entries and a zero word. It is followed by 18
        // UTF-16 strings, each led by a character count; 0xFFFF means the string is absent and
        // takes no bytes. A count of 3 moves position by 2 + 6. Entries 1, 8 and 9 must be empty.
        if (U16(associated, 0) != 0xFFFF || U16(associated, 2) != 18 || U16(associated, 4) != 0)
            Fail("A DOC társított adatainak táblája nem támogatott.");
        int position = 6;
        for (int i = 0; i < 18; i++) {
            ushort length = U16(associated, position);
            position += 2;
            if (length == 0xFFFF)
                continue;
            string value = Encoding.Unicode.GetString(associated.Slice(position, length * 2));
            position += length * 2;
            if (i is 1 or 8 or 9 && value.Length != 0)
                Fail("Külső sablon vagy körlevél-adatforrás nem támogatott.");
        }
    }

    /// <summary>
    /// Leading type-1 entries are skipped by their 16-bit size plus a 3-byte header: 1, 5, 0 and
    /// five bytes move cursor from 0 to 8. A type-2 entry with a 32-bit length must follow.
    /// </summary>
    private static void ValidateWordFieldText(byte[] word, ReadOnlySpan<byte> clx, CancellationToken token) {
        int cursor = 0;
        while (cursor < clx.Length && clx[cursor] == 1)
            cursor = checked(cursor + 3 + U16(clx, cursor + 1));
        if (cursor >= clx.Length || clx[cursor] != 2)
            Fail("A DOC szövegdarab-táblája hiányzik.");
        int length = checked((int)U32(clx, cursor + 1));
        ReadOnlySpan<byte> plc = clx.Slice(cursor + 5, length);
        if (length < 4 || (length - 4) % 12 != 0)
            Fail("A DOC szövegdarab-táblája sérült.");
        // The piece table is pieces + 1 character positions followed by 8-byte descriptors. A
        // piece's count is the difference of neighbouring positions, and a decreasing pair
        // underflows inside checked.
        int pieces = (length - 4) / 12;
        // There is one buffer per open field, plus a flag for whether its separator has been
        // passed. Both stacks persist across pieces and push and pop together.
        var stack = new Stack<StringBuilder>();
        var seen = new Stack<bool>();
        for (int i = 0; i < pieces; i++) {
            token.ThrowIfCancellationRequested();
            int count = checked((int)(U32(plc, (i + 1) * 4) - U32(plc, i * 4)));
            uint descriptor = U32(plc, (pieces + 1) * 4 + i * 8 + 2);
            // Bit 30 marks 8-bit text stored at twice its offset: descriptor 0x4000_0400 reads
            // count bytes from 0x200.
            bool ansi = (descriptor & 0x4000_0000) != 0;
            int start = checked((int)(descriptor & 0x3FFF_FFFF));
            if (ansi)
                start /= 2;
            var data = word.AsSpan(start, checked(count * (ansi ? 1 : 2)));
            for (int c = 0; c < count; c++) {
                if ((c & 0x1FFF) == 0)
                    token.ThrowIfCancellationRequested();
                char value = ansi ? (char)data[c] : (char)U16(data, c * 2);
                if (value == '\x13') {
                    if (stack.Count >= 64)
                        Fail("Túl mély Word-mező.");
                    stack.Push(new StringBuilder());
                    seen.Push(false);
                    continue;
                }
                if (value is '\x14' or '\x15') {
                    if (stack.Count == 0)
                        continue;
                    // The command is the first run of ASCII letters and dots after leading
                    // whitespace, so " INCLUDETEXT x" yields INCLUDETEXT. It is checked
                    // case-insensitively at the separator and at the end. A separator with no open
                    // field is ignored.
                    string instruction = new(stack.Peek().ToString().TrimStart().TakeWhile(v => char.IsAsciiLetter(v) || v == '.').ToArray());
                    if (instruction.ToUpperInvariant() is "DDE" or "DDEAUTO" or "INCLUDE" or "CONTROL" or "INCLUDETEXT" or "MACROBUTTON" or "HTMLCONTROL" or "INCLUDEPICTURE" or "LINK" or "DATA" or "EMBED" or "ADDIN" or "PRINT" or "IMPORT" or "DATABASE" or "HYPERLINK")
                        Fail("Aktív vagy külső Word-mezőutasítás nem támogatott.");
                    if (value == '\x15') {
                        stack.Pop();
                        seen.Pop();
                    } else {
                        seen.Pop();
                        seen.Push(true);
                    }
                    continue;
                }
                // Only instruction text before the separator is collected, for the innermost
                // field, up to 16,384 characters.
                if (stack.Count > 0 && !seen.Peek()) {
                    if (stack.Peek().Length >= 16384)
                        Fail("Túl hosszú Word-mezőutasítás.");
                    stack.Peek().Append(value);
                }
            }
        }
        if (stack.Count != 0)
            Fail("Lezáratlan Word-mező nem támogatott.");
    }

    /// <summary>
    /// Each record is a 16-bit type, a 16-bit size and that many body bytes, and a body that
    /// overruns makes AsSpan throw. At least one 0x0809 record with the allowed values must appear.
    /// Formula bytes from four record types are passed to ExcelFormula.
    /// </summary>
    private static void Excel(byte[] bytes, CancellationToken token) {
        int offset = 0, records = 0;
        bool workbookFound = false;
        while (offset < bytes.Length) {
            token.ThrowIfCancellationRequested();
            if (++records > 1_000_000)
                Fail("Túl sok Excel-rekord.");
            ushort type = U16(bytes, offset), size = U16(bytes, offset + 2);
            offset += 4;
            ReadOnlySpan<byte> span = bytes.AsSpan(offset, size);
            offset += size;
            if (type == 0x0809) {
                if (U16(span, 0) != 0x0600 || U16(span, 2) is not (0x0005 or 0x0010 or 0x0020))
                    Fail("Csak Excel 97–2003 BIFF8 munkafüzet és szokásos munkalap támogatott; makrólap nem.");
                workbookFound = true;
            }
            if (type is 0x0023 or 0x002F or 0x00D3 or 0x00DC or 0x01AD or 0x01B8 or 0x0803 or 0x0876)
                Fail("Titkosítás, VBA, külső hivatkozás vagy adatlekérdezés található az XLS-fájlban.");
            if (type == 0x0085 && (span.Length < 6 || span[5] is not (0 or 2)))
                Fail("Excel makró- vagy modullap nem támogatott.");
            if (type == 0x01AE && (span.Length != 4 || U16(span, 2) != 0x0401))
                Fail("Külső munkafüzet, DDE/OLE vagy bővítménykapcsolat nem támogatott.");
            if (type == 0x0018 && (U16(span, 0) & 0x000E) != 0)
                Fail("Excel makró- vagy eljárásnév nem támogatott.");
            if (type == 0x0006)
                ExcelFormula(span.Slice(22, U16(span, 20)));
            if (type == 0x0221)
                ExcelFormula(span.Slice(14, U16(span, 12)));
            if (type == 0x04BC)
                ExcelFormula(span.Slice(10, U16(span, 8)));
            if (type == 0x0018) {
                ushort length = U16(span, 4);
                byte nameLength = span[3];
                // Name text starts at byte 15, two bytes per character when bit 0 of byte 14 is
                // set: a name length of 5 with that bit gives 25.
                int afterName = 15 + nameLength * ((span[14] & 1) != 0 ? 2 : 1);
                ExcelFormula(span.Slice(afterName, length));
            }
        }
        if (!workbookFound)
            Fail("A fájl nem BIFF8 Excel-munkafüzet.");
    }

    private static void ExcelFormula(ReadOnlySpan<byte> formula) {
        int offset = 0;
        while (offset < formula.Length) {
            byte raw = formula[offset++];
            // Tokens at 0x20 and above fold to their low five bits plus 0x20, so 0x42 and 0x62
            // both become 0x22. A function number follows 0x21 directly and follows a count byte
            // for 0x22.
            int token = raw >= 0x20 ? raw & 0x1F | 0x20 : raw;
            if (raw > 0x7F)
                Fail("Ismeretlen Excel-képlettoken.");
            if (token is 0x21 or 0x22 && !SafeFunction(U16(formula, offset + (token == 0x22 ? 1 : 0))))
                Fail("Makró-, külső vagy nem támogatott Excel-függvény található a fájlban.");
            int bytes;
            switch (token) {
                case 0x17:
                    byte stringLength = formula[offset];
                    byte flags = formula[offset + 1];
                    if ((flags & ~1) != 0)
                        Fail("Nem támogatott Excel-képletszöveg.");
                    // Length 4 with flag bit 0 set takes 2 + 8 bytes.
                    bytes = 2 + stringLength * ((flags & 1) != 0 ? 2 : 1);
                    break;
                case 0x19:
                    byte macroFlags = formula[offset];
                    if ((macroFlags & 0x20) != 0)
                        Fail("Excel hozzárendelési makró nem támogatott.");
                    // With bit 0x04 set and the 16-bit n = 2, the operand takes 3 + 6 = 9 bytes.
                    bytes = 3 + ((macroFlags & 0x04) != 0 ? (U16(formula, offset + 1) + 1) * 2 : 0);
                    break;
                default:
                    bytes = token switch {
                        0x01 or 0x02 => 4,
                        >= 0x03 and <= 0x16 => 0,
                        0x1C or 0x1D => 1,
                        0x1E or 0x21 => 2,
                        0x1F => 8,
                        0x20 => 7,
                        0x22 => 3,
                        0x23 or 0x24 or 0x2A or 0x2C => 4,
                        0x25 or 0x2B or 0x2D => 8,
                        0x26 or 0x27 or 0x28 or 0x3A or 0x3C => 6,
                        0x29 or 0x2E or 0x2F => 2,
                        0x3B or 0x3D => 10,
                        _ => -1
                    };
                    if (bytes < 0)
                        Fail("Külső, természetes nyelvű vagy ismeretlen Excel-képlettoken nem támogatott.");
                    break;
            }
            // The result is discarded; the Slice only throws when the operand runs past the
            // formula's end.
            formula.Slice(offset, bytes);
            offset += bytes;
        }
    }

    /// <summary>
    /// Function numbers outside these ranges, including all above 378, are refused.
    /// </summary>
    private static bool SafeFunction(int id) => id switch {
        >= 0 and <= 52 or >= 56 and <= 78 or >= 82 and <= 83 or 86 or >= 97 and <= 102 or 105 or 109 or >= 111 and <= 121 or >= 124 and <= 131 or >= 140 and <= 144 or >= 162 and <= 165 or >= 167 and <= 169 or >= 183 and <= 184 or >= 189 and <= 190 or >= 193 and <= 199 or >= 204 and <= 216 or >= 219 and <= 222 or >= 227 and <= 235 or 244 or 247 or 252 or 261 or >= 269 and <= 332 or >= 336 and <= 337 or >= 342 and <= 347 or >= 350 and <= 354 or 358 or >= 360 and <= 378 => true,
        _ => false
    };

    /// <summary>
    /// Each header has a low nibble of the first word, a 16-bit type at +2 and a 32-bit length at
    /// +4. A nibble of 0xF makes the body be walked as nested records, allowing 65 levels including
    /// the top.
    /// </summary>
    private static void PowerPoint(ReadOnlySpan<byte> bytes, int depth, ref int count, CancellationToken token) {
        if (depth > 64)
            Fail("Túl mély PowerPoint-szerkezet.");
        int offset = 0;
        while (offset < bytes.Length) {
            token.ThrowIfCancellationRequested();
            if (++count > 1_000_000)
                Fail("Túl sok PowerPoint-rekord.");
            int version = U16(bytes, offset) & 0x0F;
            ushort type = U16(bytes, offset + 2);
            int length = checked((int)U32(bytes, offset + 4));
            offset += 8;
            var body = bytes.Slice(offset, length);
            offset += length;
            if (type is 0x0FC3 or 0x0FCC or 0x0FCE or 0x0FD7 or 0x0FEE or 0x1006 or 0x1007 or 0x100D or 0x100E or 0x1010 or 0x1011 or 0x2F14)
                Fail("A PPT külső hivatkozást, beágyazott OLE/ActiveX-objektumot vagy titkosítást tartalmaz.");
            if (type == 0x0400 && (body.Length != 12 || U32(body, 4) != 0))
                Fail("Makrót tartalmazó PowerPoint-fájl nem támogatott.");
            if (version == 0x0F)
                PowerPoint(body, depth + 1, ref count, token);
        }
    }

    private static byte[] Get(IReadOnlyDictionary<string, byte[]> streams, string name) => streams.TryGetValue(name, out var value) ? value : throw new UserOperationException("Hiányzó Office-adatfolyam: " + name);
    /// <summary>
    /// Both readers are little-endian and slice first, so a short input throws rather than yielding
    /// partial data.
    /// </summary>
    private static ushort U16(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
    private static uint U32(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
    private static void Fail(string message) => throw new UserOperationException(message);
}
