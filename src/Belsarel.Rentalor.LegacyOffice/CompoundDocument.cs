/*
 * Opens an OLE compound file through ole32, enumerates its top-level elements and loads each
 * stream into memory, keyed by name with case-insensitive lookup. Every element is vetted before
 * it is read. Only elements of type 2 are accepted, up to 10,000 of them and 200 MiB in total, and
 * names that point to macros or encryption are refused. COM failures become one user-facing error,
 * and the COM objects are released in finally blocks.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.LegacyOffice;

internal static class CompoundDocument {
    [DllImport("ole32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int StgOpenStorage(string path, IStorage priority, uint mode, nint exclude, uint reserved, out IStorage storage);

    internal static Dictionary<string, byte[]> Read(string path, CancellationToken token) {
        IStorage storage = null!;
        IEnumStatStg enumerator = null!;
        try {
            Marshal.ThrowExceptionForHR(StgOpenStorage(path, null!, 0x0000_0020, nint.Zero, 0, out storage));
            storage.EnumElements(0, nint.Zero, 0, out enumerator);
            var streams = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            var item = new STATSTG[1];
            while (true) {
                // Next returns 1 rather than 0 when it fetches fewer items than asked, and
                // ThrowExceptionForHR ignores non-negative codes. The end is therefore recognised
                // only by hr 1 with nothing fetched, and any other mix counts as a corrupt list.
                int hr = enumerator.Next(1, item, out uint fetched);
                Marshal.ThrowExceptionForHR(hr);
                if (hr == 1 && fetched == 0)
                    break;
                if (hr != 0 || fetched != 1)
                    throw new UserOperationException("A dokumentum adatfolyamlistája sérült.");
                token.ThrowIfCancellationRequested();
                var stat = item[0];
                if (streams.Count >= 10000 || stat.type != 2)
                    throw new UserOperationException("A régi dokumentum beágyazott tárat, makrót vagy túl sok adatfolyamot tartalmaz.");
                // Sizes are summed, so the cap covers all streams together: 150 MiB and 60 MiB
                // pass the first check and fail on the second at 210 MiB. The cap also keeps the
                // int cast below in range.
                if (stat.cbSize < 0 || (total += stat.cbSize) > 200L * 1024 * 1024)
                    throw new UserOperationException("A dokumentum belső adatfolyamai meghaladják a 200 MiB korlátot.");
                string lower = stat.pwcsName.ToLowerInvariant();
                if (lower.Contains("vba") || lower.Contains("macro") || lower is "encryptedpackage" or "encryptioninfo" or "project" or "projectwm")
                    throw new UserOperationException("Makrós vagy titkosított dokumentum korszerűsítése nem támogatott.");
                storage.OpenStream(stat.pwcsName, nint.Zero, 0x0000_0010, 0, out IStream input);
                try {
                    byte[] bytes = new byte[(int)stat.cbSize];
                    byte[] chunk = new byte[Math.Min(80 * 1024, bytes.Length)];
                    // Read reports its byte count through a native pointer, so an int-sized block
                    // is allocated for it and freed even if a read throws.
                    nint read = Marshal.AllocCoTaskMem(sizeof(int));
                    try {
                        for (int offset = 0; offset < bytes.Length; ) {
                            token.ThrowIfCancellationRequested();
                            int request = Math.Min(chunk.Length, bytes.Length - offset);
                            input.Read(chunk, request, read);
                            int actual = Marshal.ReadInt32(read);
                            if (actual != request)
                                throw new UserOperationException("A bináris dokumentum adatfolyama hiányos.");
                            Buffer.BlockCopy(chunk, 0, bytes, offset, actual);
                            offset += actual;
                        }
                    } finally {
                        Marshal.FreeCoTaskMem(read);
                    }
                    // Because keys compare case-insensitively, two names that differ only by case
                    // count as a duplicate.
                    if (!streams.TryAdd(stat.pwcsName, bytes))
                        throw new UserOperationException("Ismétlődő dokumentum-adatfolyam.");
                } finally {
                    Marshal.FinalReleaseComObject(input);
                }
            }
            return streams;
        } catch (COMException) {
            throw new UserOperationException("A régi Office-fájl összetett tárolója sérült vagy nem olvasható.");
        } finally {
            if (enumerator != null)
                Marshal.FinalReleaseComObject(enumerator);
            if (storage != null)
                Marshal.FinalReleaseComObject(storage);
        }
    }
}
