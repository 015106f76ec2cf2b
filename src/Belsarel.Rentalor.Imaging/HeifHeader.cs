/*
 * Inspects the ISO base media box structure of HEIF-family files. Read classifies a file as AVIF
 * or HEIC from its ftyp brands and flags image sequences. ValidateDepth walks meta, iprp and ipco,
 * and throws when an hvcC or pixi box declares more than 8 bits per channel. Both methods rewind
 * the stream before they return or throw.
 */
using Belsarel.Rentalor.Core;
using System.Buffers.Binary;
using System.Text;

namespace Belsarel.Rentalor.Imaging;

internal readonly record struct HeifHeader(HeifKind Kind, bool Sequence)
{
    /// <summary>
    /// Reads the leading ftyp box: the major brand decides first, then the compatible brands. A
    /// missing or malformed ftyp gives HeifKind.None. The stream is rewound afterwards.
    /// </summary>
    public static HeifHeader Read(Stream stream)
    {
        stream.Position = 0;
        try
        {
            Span<byte> header = stackalloc byte[16];
            // With throwOnEndOfStream false, ReadAtLeast returns a short count instead of
            // throwing, so a truncated file gives the default header.
            if (stream.Length < 16 || stream.ReadAtLeast(header, 16, false) < 16 || !header[4..8].SequenceEqual("ftyp"u8))
                return default;
            // The box must hold the major brand and minor version, and brands come in whole
            // 4-byte units; 4096 bytes is far more than any real brand list.
            var size = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
            if (size < 16 || size > 4096 || size > stream.Length || size % 4 != 0)
                return default;
            var major = Encoding.ASCII.GetString(header[8..12]);
            // A 24-byte box holds two compatible brands: 8 bytes after the 16 already read, split
            // into 4-byte ASCII strings.
            var brands = new byte[size - 16];
            stream.ReadExactly(brands);
            var compatible = Enumerable.Range(0, brands.Length / 4).Select(i => Encoding.ASCII.GetString(brands, i * 4, 4)).ToArray();
            // avis, msf1 and the hevc family mark image sequences (animations, bursts).
            var sequence = major is "avis" or "msf1" or "hevc" or "hevx" or "hevs" or "hevm";
            static HeifKind KindOf(string brand) => brand switch
            {
                "avif" or "avis" => HeifKind.Avif,
                "heic" or "heix" or "heim" or "heis" or "hevc" or "hevx" or "hevm" or "hevs" => HeifKind.Heic,
                _ => HeifKind.None,
            };
            // Generic major brands such as mif1 or msf1 say nothing about the codec, so the
            // first compatible brand that does decides.
            var kind = KindOf(major);
            if (kind == HeifKind.None)
                kind = compatible.Select(KindOf).FirstOrDefault(value => value != HeifKind.None);
            // A sequence is reported only together with a recognised kind.
            return new HeifHeader(kind, sequence && kind != HeifKind.None);
        }
        finally
        {
            stream.Position = 0;
        }
    }
    public static void ValidateDepth(Stream stream)
    {
        void RejectDepth() =>
            throw new UserOperationException("A 8 bitnél nagyobb színmélység még nem támogatott. A részletek megőrzése érdekében nem készült kimenet.");

        var inspectedBoxes = 0;
        // Walks boxes from the current position to end, with level counting nesting;
        // inspectedBoxes is shared by every recursive call, so the 10000 cap covers the whole
        // file.
        void Scan(long end, int level)
        {
            if (level > 4)
                throw new UserOperationException("A kép metaadatszerkezete nem támogatott.");

            Span<byte> header = stackalloc byte[8];
            Span<byte> hevc = stackalloc byte[19];
            while (stream.Position < end)
            {
                if (++inspectedBoxes > 10000 || end - stream.Position < 8)
                    throw new UserOperationException("A kép metaadata sérült vagy túl összetett.");

                var start = stream.Position;
                stream.ReadExactly(header);
                ulong size = BinaryPrimitives.ReadUInt32BigEndian(header[..4]);
                var type = Encoding.ASCII.GetString(header[4..]);
                var headerSize = 8;
                // Size 1 means a 64-bit size follows the type, which makes the header 16 bytes;
                // size 0 means the box runs to the end of its parent.
                if (size == 1)
                {
                    stream.ReadExactly(header);
                    size = BinaryPrimitives.ReadUInt64BigEndian(header);
                    headerSize = 16;
                }

                if (size == 0)
                    size = (ulong)(end - start);

                // A box may not claim less than its own header or run past its parent, which keeps
                // boxEnd inside the stream.
                if (size < (ulong)headerSize || size > (ulong)(end - start))
                    throw new UserOperationException("A kép metaadatblokkja sérült.");

                var boxEnd = start + (long)size;
                // Only the path meta, iprp, ipco is entered; meta carries 4 bytes of version and
                // flags before its children, and these are skipped below.
                if ((level == 0 && type == "meta") || (level == 1 && type == "iprp") || (level == 2 && type == "ipco"))
                {
                    if (type == "meta")
                    {
                        if (boxEnd - stream.Position < 4)
                            throw new UserOperationException("Hiányos képmetaadat.");
                        stream.Position += 4;
                    }

                    Scan(boxEnd, level + 1);
                }
                else if (level == 3 && type == "hvcC")
                {
                    if (boxEnd - stream.Position < 19)
                        throw new UserOperationException("Hiányos HEVC konfiguráció.");
                    stream.ReadExactly(hevc);
                    // In the HEVC decoder configuration record, the low three bits of bytes 17 and
                    // 18 hold luma and chroma bit depth minus 8, so any nonzero value means more
                    // than 8 bits.
                    if ((hevc[17] & 0x07) != 0 || (hevc[18] & 0x07) != 0)
                        RejectDepth();
                }
                else if (level == 3 && type == "pixi")
                {
                    // ISO/IEC 23008-12 pixel-information boxes have a version/flags
                    // field followed by an unsigned channel count and one bit-depth
                    // byte per channel.
                    if (boxEnd - stream.Position < 5)
                        throw new UserOperationException("Hiányos képcsatorna-adat.");
                    stream.Position += 4;
                    // ReadByte returns -1 at end of stream, and the channels <= 0 check rejects
                    // that along with a zero count.
                    var channels = stream.ReadByte();
                    if (channels <= 0 || boxEnd - stream.Position < channels)
                        throw new UserOperationException("Hibás képcsatorna-adat.");
                    for (var channel = 0; channel < channels; channel++)
                    {
                        if (stream.ReadByte() > 8)
                            RejectDepth();
                    }
                }

                // Jumping to boxEnd skips any part of the box that was not read, including boxes
                // that are not recognised.
                stream.Position = boxEnd;
            }
        }

        stream.Position = 0;
        try
        {
            Scan(stream.Length, 0);
        }
        finally
        {
            stream.Position = 0;
        }
    }
}
