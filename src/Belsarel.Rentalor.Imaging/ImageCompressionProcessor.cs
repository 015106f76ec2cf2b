/*
 * Re-encodes an image through a separate IFileProcessor at chosen qualities, and keeps an encoding
 * only if its length is at most a byte limit. For plain compression the limit is one byte under
 * the source size, and a single encoding is made at the requested quality. For target compression
 * the limit is the requested size, and quality is searched: 95 first, then 10, then a bounded
 * binary search between them. Each candidate goes into a capped in-memory buffer, and only the
 * last one that fits is copied to the output stream.
 */
using System.Buffers;
using System.IO;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Imaging;

/// <summary>
/// Plafonos képtömörítés JPEG, WebP vagy AVIF kimenettel. Célfájlméretnél 10–95 közötti minőséget keres.
/// </summary>
public sealed class ImageCompressionProcessor : IFileProcessor
{
    /// <summary>Memóriapuffer, amely a 200 MiB-os korlát túllépésekor hibát jelez.</summary>
    private sealed class BoundedBuffer : MemoryStream
    {
        /// <summary>
        /// 209,715,200 is 200 × 1024 × 1024, the same figure that bounds the source length and the
        /// target size in ProcessAsync.
        /// </summary>
        private const long Limit = 209_715_200L;
        private void Guard(long length)
        {
            if (length > Limit) throw new UserOperationException("A kódolt kép meghaladja a 200 MiB korlátot.");
        }
        /// <summary>
        /// Each write checks the position it would end at, so an oversized write throws before any
        /// of its bytes are stored.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) { Guard(Position + count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Guard(Position + buffer.Length); base.Write(buffer); }
        public override void WriteByte(byte value) { Guard(Position + 1); base.WriteByte(value); }
        public override void SetLength(long value) { Guard(value); base.SetLength(value); }
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) { Guard(Position + buffer.Length); return base.WriteAsync(buffer, cancellationToken); }
    }
    private readonly IFileProcessor encoder;
    /// <summary>Létrehozza a tömörítőt, alapértelmezés szerint beépített WIC kódolóval.</summary>
    public ImageCompressionProcessor(IFileProcessor? encoder = null) => this.encoder = encoder ?? new WicImageProcessor(null);
    /// <summary>Jelzi a képtömörítő és a célméretű tömörítő azonosítóit.</summary>
    public bool CanProcess(string toolId) => toolId is "image.compress" or "image.compress_target";
    /// <summary>Ugyanazokra a formátumokra ugyanazt a kiterjesztést adja, mint a szimpla képátalakító.</summary>
    public string GetOutputSuffix(string toolId, ImageOptions options) => encoder.GetOutputSuffix("image.convert", options);
    /// <summary>
    /// Egyszerű tömörítésnél a megadott minőséggel az eredetinél kisebb kimenetet várunk.
    /// Célméretű tömörítésnél 10 és 95 közötti minőségi tartományt keresünk, és csak a cél alá eső kimenetet tartjuk meg.
    /// </summary>
    public async Task ProcessAsync(string toolId, string sourcePath, Stream output, ImageOptions options, Action<double> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!CanProcess(toolId)) throw new UserOperationException("A képtömörítés JPEG, veszteséges WebP vagy AVIF kimenettel használható.");
        if (options.Format is not (ImageOutputFormat.Jpeg or ImageOutputFormat.Webp or ImageOutputFormat.Avif)) throw new UserOperationException("A képtömörítés JPEG, veszteséges WebP vagy AVIF kimenettel használható.");
        if (options.Quality is < 1 or > 100) throw new UserOperationException("A minőség 1 és 100 között lehet.");
        if (toolId == "image.compress_target" && options.TargetSizeBytes is < 1024 or > 209_715_200L) throw new UserOperationException("A célméret 1 KiB és 200 MiB között lehet.");
        // The source stays open with read sharing until the method returns, while the encoder
        // reopens it by path on every attempt.
        using var lease = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var originalLength = lease.Length;
        if (originalLength <= 0 || originalLength > 209_715_200L) throw new UserOperationException("A forrás legfeljebb 200 MiB lehet és nem lehet üres.");
        // A candidate fits when its length is at most target. For plain compression, a 50,000-byte
        // source therefore accepts output of at most 49,999 bytes.
        var target = toolId == "image.compress" ? originalLength - 1L : options.TargetSizeBytes; MemoryStream? best = null; int attempts = 0;
        async Task<bool> TryAsync(int quality)
        {
            token.ThrowIfCancellationRequested();
            var candidate = new BoundedBuffer();
            try
            {
                // With plain compression the single attempt reports progress from 0 to 94. With
                // target compression each attempt adds 10, so the third attempt at 50% reports (2
                // + 0.5) × 10 = 25, and the value is capped at 94.
                await encoder.ProcessAsync("image.convert", sourcePath, candidate, options with { Quality = quality, WebpLossless = false }, value => progress(Math.Min(94, (attempts + value / 100.0) * (toolId == "image.compress" ? 94 : 10))), token).ConfigureAwait(false);
                attempts++; token.ThrowIfCancellationRequested();
                if (candidate.Length > target) return false;
                // Setting candidate to null hands the buffer to best, so the finally block does
                // not dispose the kept result.
                best?.Dispose(); best = candidate; candidate = null; return true;
            }
            finally { candidate?.Dispose(); }
        }
        try
        {
            if (toolId == "image.compress") await TryAsync(options.Quality).ConfigureAwait(false);
            else if (!await TryAsync(95).ConfigureAwait(false))
            {
                if (await TryAsync(10).ConfigureAwait(false))
                {
                    // Two attempts are already spent, so at most seven more run. After a fit, low
                    // moves above the tried quality, so best ends as the highest tried quality
                    // that fits. Example: the first probe is 11 + 83 / 2 = 52; if it fits, the
                    // next is 73, otherwise 31.
                    var low = 11; var high = 94; while (low <= high && attempts < 9) { var quality = low + (high - low) / 2; if (await TryAsync(quality).ConfigureAwait(false)) low = quality + 1; else high = quality - 1; }
                }
            }
            // best is null when the plain attempt was not smaller than the source, or when quality
            // 10 was still over the target.
            if (best is null) throw new UserOperationException(toolId == "image.compress" ? "Ezzel a formátummal és minőséggel nem készült kisebb fájl. Válasszon más minőséget vagy formátumot." : "A célméret a vizsgált 10–95 minőségi tartományban, változatlan képpontszámmal nem érhető el. Növelje a célméretet vagy előbb méretezze át a képet.");
            token.ThrowIfCancellationRequested(); best.Position = 0; await best.CopyToAsync(output, token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); progress(99);
        }
        finally { best?.Dispose(); }
    }
}
