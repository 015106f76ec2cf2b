/*
 * Reads an image file's header and metadata without decoding pixels and writes a JSON report to
 * the output stream. ProcessAsync checks the file size, picks the ImageMagick format from the
 * leading bytes through Detect, then pings the file under temporary process-wide resource limits
 * guarded by a lock, and restores the previous limits afterwards. Each frame's size, DPI, bit
 * depth, profile flags and up to 256 EXIF fields, rendered by FormatValue, are gathered into
 * anonymous objects and serialized. Unsupported, oversized, unreadable or cancelled input ends in
 * an exception before any JSON is written.
 */
using System.Buffers.Binary;
using System.Text.Json;
using ImageMagick;
using Belsarel.Rentalor.Core;

namespace Belsarel.Rentalor.Imaging;

public sealed class ImageInspectionProcessor : IFileProcessor
{
    /// <summary>
    /// The limits are process-wide ImageMagick settings, so they are set only around the header
    /// read below and the previous values are restored afterwards.
    /// </summary>
    private static readonly object LimitsLock = new();
    /// <summary>
    /// Called only inside the LimitsLock block, after the current values are saved, so these
    /// settings hold only for the one Ping call.
    /// </summary>
    private static void ApplyLimits()
    {
        // Defensive ImageMagick resource guard for the already-fixed 200 MB input ceiling.
        ResourceLimits.Memory = 512UL << 20;
        ResourceLimits.Disk = 0UL;
        // Width and height are capped per dimension; the total pixel area across frames is checked
        // separately after Ping.
        ResourceLimits.Width = 20_000UL;
        ResourceLimits.Height = 20_000UL;
        // ImageMagick accepts lists shorter than this limit, so three admits the two-frame ceiling
        // checked after Ping, and longer files fail inside Ping.
        ResourceLimits.ListLength = 3UL;
        ResourceLimits.Thread = 2UL;
    }

    public bool CanProcess(string toolId) => toolId == "image.inspect";

    public string GetOutputSuffix(string toolId, ImageOptions options) => ".json";

    public async Task ProcessAsync(
        string toolId,
        string sourcePath,
        Stream output,
        ImageOptions options,
        Action<double> progress,
        CancellationToken token)
    {
        // Rejects foreign tool ids before the file is opened.
        if (!CanProcess(toolId)) throw new UserOperationException("Ismeretlen képadat-művelet.");
        token.ThrowIfCancellationRequested();
        await using var file = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var length = file.Length;
        // The upper bound is 200 × 1024 × 1024 bytes; an empty file is rejected as well.
        if (length <= 0 || length > 209_715_200L)
            throw new UserOperationException("A vizsgált kép legfeljebb 200 MB lehet.");
        var signature = new byte[32];
        // Read may return fewer than 32 bytes for a tiny file, so only the first count bytes go to
        // Detect, and longer signatures simply fail to match.
        var count = file.Read(signature);
        // Rewound so Detect's HEIF header reader starts at the beginning of the file.
        file.Position = 0;
        var format = Detect(signature.AsSpan(0, count), file);
        // Rewound again because Detect may have advanced the stream, and Ping must start at byte
        // zero.
        file.Position = 0;
        using var images = new MagickImageCollection();
        // Ping reads headers and profiles without decoding pixels. Any Magick failure, including
        // the ListLength limit, becomes one user message.
        // One inspection at a time sets and restores the limits, so two at once can't leave them set.
        lock (LimitsLock)
        {
            // The six current limits are captured as a tuple so the finally block can put every
            // one back, even when Ping throws.
            var limits = (ResourceLimits.Memory, ResourceLimits.Disk, ResourceLimits.Width, ResourceLimits.Height, ResourceLimits.ListLength, ResourceLimits.Thread);
            try { ApplyLimits(); images.Ping(file, new MagickReadSettings { Format = format }); }
            catch (MagickException)
            {
                throw new UserOperationException("A kép fejléce nem olvasható, sérült vagy több mint két képkockás. Ez az ellenőrző legfeljebb két képkockát fogad.");
            }
            finally { (ResourceLimits.Memory, ResourceLimits.Disk, ResourceLimits.Width, ResourceLimits.Height, ResourceLimits.ListLength, ResourceLimits.Thread) = limits; }
        }
        token.ThrowIfCancellationRequested();
        // Zero frames are rejected too; the ListLength limit should already stop longer files, so
        // this is a second check on the count.
        if (images.Count is < 1 or > 2)
            throw new UserOperationException("Az ellenőrző legfeljebb két képkockát fogad.");
        var totalPixels = 0L;
        var frames = new List<object>();
        foreach (var image in images)
        {
            token.ThrowIfCancellationRequested();
            // The area accumulates across frames in a long. Two 5000×4000 frames total exactly
            // 40,000,000 and pass, because only a total above that fails.
            totalPixels += (long)image.Width * image.Height;
            if (image.Width == 0 || image.Height == 0 || totalPixels > 40_000_000)
                throw new UserOperationException("A képkockák összes mérete legfeljebb 40 megapixel lehet.");
            var exif = image.GetExifProfile();
            // Only the first 256 EXIF values are kept; fields stays null when the image has no
            // EXIF profile.
            var fields = exif?.Values.Take(256).Select(value => new
            {
                tag = value.Tag.ToString(),
                type = value.DataType.ToString(),
                value = FormatValue(value.GetValue())
            }).ToArray();
            var density = image.Density;
            // Pixels per centimetre are turned into pixels per inch, so 118.11 px/cm gives about
            // 300 DPI; any other unit yields null rather than an assumed default.
            double? dpiX = density.Units == DensityUnit.PixelsPerInch ? density.X
                : density.Units == DensityUnit.PixelsPerCentimeter ? density.X * 2.54
                : null;
            double? dpiY = density.Units == DensityUnit.PixelsPerInch ? density.Y
                : density.Units == DensityUnit.PixelsPerCentimeter ? density.Y * 2.54
                : null;
            frames.Add(new
            {
                width = image.Width,
                height = image.Height,
                dpiX = dpiX is > 0 && double.IsFinite(dpiX.Value) ? dpiX : null,
                dpiY = dpiY is > 0 && double.IsFinite(dpiY.Value) ? dpiY : null,
                density = density.Units.ToString(),
                bitDepth = image.Depth,
                hasIccProfile = image.GetColorProfile() != null,
                hasExif = exif != null,
                exif = fields,
                exifLimit = 256,
                exifTruncated = exif?.Values.Skip(256).Any() == true
            });
        }
        progress(80);
        var result = new
        {
            schemaVersion = 1,
            fileName = Path.GetFileName(sourcePath),
            sizeBytes = file.Length,
            detectedFormat = format.ToString(),
            frameCount = images.Count,
            frames,
            limitations = new[]
            {
                "Fejléc és profiladatok; a képpontok teljes dekódolása nélkül.",
                "A bitmélység a Magick.NET Q8 fejlécjelentése; nem tanúsítja a forrás eredeti HDR/színmélységét.",
                "A hiányzó DPI null; nem feltételezünk 72 vagy 96 DPI-t.",
                "Az EXIF GPS-adatokat is tartalmazhat. Az értékek helyben, ebbe a JSON-fájlba kerülnek.",
                "Legfeljebb 256 EXIF-mező; mezőnként 4096 karakter, tömbönként 128 elem. A … jel csonkolást jelent.",
                "PNG, JPEG, BMP, TIFF, GIF, ICO, WebP, AVIF és HEIC; legfeljebb két képkocka."
            }
        };
        token.ThrowIfCancellationRequested();
        // Indented JSON is written straight to the caller's stream; cancellation is checked once
        // more just before.
        await JsonSerializer.SerializeAsync(output, result, new JsonSerializerOptions { WriteIndented = true }, token).ConfigureAwait(false);
        progress(99);
    }
    /// <summary>
    /// Turns one EXIF value into bounded text and recurses into collection elements.
    /// </summary>
    private static string? FormatValue(object? value)
    {
        if (value is null) return null;
        // The string case must come before the IEnumerable case, or a string would be split into
        // comma-joined characters.
        if (value is string text) return text.Length <= 4096 ? text : text[..4096] + "…";
        if (value is System.Collections.IEnumerable enumerable)
        {
            // Taking 129 items reveals whether more than 128 exist without walking the whole
            // collection; a 200-item array becomes 128 joined items followed by "…".
            var items = enumerable.Cast<object?>().Take(129).ToArray();
            var joined = string.Join(", ", items.Take(128).Select(FormatValue)) + (items.Length > 128 ? "…" : "");
            return joined.Length <= 4096 ? joined : joined[..4096] + "…";
        }
        // Invariant culture keeps numbers such as rationals and doubles with a dot separator,
        // whatever the machine's locale.
        return value is IFormattable formattable
            ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString();
    }
    // Decode only a fixed signature prefix. ImageMagick receives an explicit
    // format, which blocks coder inference or delegate selection from extension.
    private static MagickFormat Detect(ReadOnlySpan<byte> bytes, Stream input)
    {
        if (bytes.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return MagickFormat.Png;
        if (bytes.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return MagickFormat.Jpeg;
        if (bytes.StartsWith("BM"u8)) return MagickFormat.Bmp;
        if (bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8)) return MagickFormat.Gif;
        if (bytes.StartsWith(new byte[] { 0x49, 0x49, 0x2A, 0x00 })
            || bytes.StartsWith(new byte[] { 0x4D, 0x4D, 0x00, 0x2A })) return MagickFormat.Tiff;
        if (bytes.StartsWith(new byte[] { 0x00, 0x00, 0x01, 0x00 })) return MagickFormat.Ico;
        // Needs 12 bytes: one tag at offset 0 and another at offset 8, with bytes 4 to 7 not
        // checked.
        if (bytes.Length >= 12 && bytes.Slice(0, 4).SequenceEqual("RIFF"u8) && bytes.Slice(8, 4).SequenceEqual("WEBP"u8)) return MagickFormat.WebP;
        // An ftyp box at offset 4 is handed to HeifHeader.Read, and only the AVIF and HEIC kinds
        // are accepted; any other kind falls through to the throw.
        if (bytes.Length >= 12 && bytes.Slice(4, 4).SequenceEqual("ftyp"u8))
        {
            var heif = HeifHeader.Read(input);
            if (heif.Kind == HeifKind.Avif) return MagickFormat.Avif;
            if (heif.Kind == HeifKind.Heic) return MagickFormat.Heic;
        }
        throw new UserOperationException("A fájl tartalma alapján ez a képformátum még nem támogatott az ellenőrzőben.");
    }
}
