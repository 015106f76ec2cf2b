using Belsarel.Rentalor.Core;
using System.Buffers.Binary;
using System.Text;

namespace Belsarel.Rentalor.Imaging;

/// <summary>
/// Scans the ISOBMFF box tree meta → iprp → ipco for hvcC and pixi boxes and rejects any image
/// whose bit depth is above 8.
/// </summary>
internal readonly record struct HeifHeader(HeifKind Kind, bool Sequence)
{
    public static HeifHeader Read(Stream stream) => throw new NotImplementedException();
    public static void ValidateDepth(Stream stream)
    {
        void RejectDepth() =>
            throw new UserOperationException("A 8 bitnél nagyobb színmélység még nem támogatott. A részletek megőrzése érdekében nem készült kimenet.");

        var inspectedBoxes = 0;
        // Recursion is capped at depth 4 and the total box count at 10000, so hostile nesting
        // can't exhaust the stack or loop without end.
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
                // A size of 1 means a 64-bit size follows the type, giving a 16-byte header.
                if (size == 1)
                {
                    stream.ReadExactly(header);
                    size = BinaryPrimitives.ReadUInt64BigEndian(header);
                    headerSize = 16;
                }

                // A size of 0 means the box runs to the end of its parent.
                if (size == 0)
                    size = (ulong)(end - start);

                // Boxes are rejected if smaller than their header or larger than their parent, so
                // boxEnd always stays inside the parent.
                if (size < (ulong)headerSize || size > (ulong)(end - start))
                    throw new UserOperationException("A kép metaadatblokkja sérült.");

                var boxEnd = start + (long)size;
                if ((level == 0 && type == "meta") || (level == 1 && type == "iprp") || (level == 2 && type == "ipco"))
                {
                    if (type == "meta")
                    {
                        if (boxEnd - stream.Position < 4)
                            throw new UserOperationException("Hiányos képmetaadat.");
                        // meta is a full box; skip its version and flags before its children.
                        stream.Position += 4;
                    }

                    Scan(boxEnd, level + 1);
                }
                else if (level == 3 && type == "hvcC")
                {
                    if (boxEnd - stream.Position < 19)
                        throw new UserOperationException("Hiányos HEVC konfiguráció.");
                    stream.ReadExactly(hevc);
                    // Bytes 17 and 18 hold the luma and chroma bit depth minus 8 in their low
                    // three bits; any nonzero value means more than 8 bits.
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
                    var channels = stream.ReadByte();
                    if (channels <= 0 || boxEnd - stream.Position < channels)
                        throw new UserOperationException("Hibás képcsatorna-adat.");
                    for (var channel = 0; channel < channels; channel++)
                    {
                        if (stream.ReadByte() > 8)
                            RejectDepth();
                    }
                }

                // Seeking to the box end skips any unread content, whether or not the box was
                // inspected.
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
            // The stream is rewound whether the scan passes or throws, so the caller can read from
            // the start.
            stream.Position = 0;
        }
    }
}
